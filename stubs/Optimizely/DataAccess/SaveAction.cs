// Stand-in for Optimizely CMS 12 (EPiServer.DataAccess): save actions.
using System;

namespace EPiServer.DataAccess
{
    [Flags]
    public enum SaveAction
    {
        None = 0, Default = 0, Save = 1, CheckIn = 2, Publish = 3, Schedule = 4, RequestApproval = 5, Reject = 6, CheckOut = 7,
        ActionMask = 0xFF, ForceNewVersion = 0x100, ForceCurrentVersion = 0x200, SkipValidation = 0x400, SkipSetCommonDraft = 0x800
    }
}
