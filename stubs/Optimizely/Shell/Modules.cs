// Stand-in for Optimizely CMS 12 (EPiServer.Shell.Modules): the protected (edit/admin UI) modules of the site.
using System.Collections.Generic;

namespace EPiServer.Shell.Modules
{
    /// <summary>The protected modules; each gets its routes under /episerver/{module name}/.</summary>
    public class ProtectedModuleOptions
    {
        public IList<ModuleDetails> Items { get; } = new List<ModuleDetails>();
    }

    public class ModuleDetails
    {
        public string Name { get; set; }
    }
}
