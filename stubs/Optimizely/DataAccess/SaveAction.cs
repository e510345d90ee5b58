// Stand-in for Optimizely CMS 12 (EPiServer.DataAccess): save actions.
namespace EPiServer.DataAccess
{
    public enum SaveAction { Save = 1, Publish = 3 }
}
