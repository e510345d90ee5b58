// Stand-in for Optimizely CMS 12 (EPiServer.PlugIn): the attribute that makes a class a scheduled job.
using System;

namespace EPiServer.PlugIn
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ScheduledPlugInAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public int SortIndex { get; set; }
    }
}
