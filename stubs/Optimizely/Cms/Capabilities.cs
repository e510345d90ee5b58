// Stand-in for Optimizely CMS 12 (EPiServer.Cms.Shell.UI.Rest.Capabilities): the capability keys the edit UI gets with content.
using System.Collections.Generic;
using System.Linq;
using EPiServer.Core;

namespace EPiServer.Cms.Shell.UI.Rest.Capabilities
{
    public interface IContentCapability
    {
        string Key { get; }
        int SortOrder { get; }
        bool IsCapable(IContent content);
    }

    /// <summary>The keys of the registered capabilities a content item has.</summary>
    public class ContentCapabilityResolver
    {
        private readonly IEnumerable<IContentCapability> _capabilities;
        public ContentCapabilityResolver(IEnumerable<IContentCapability> capabilities) { _capabilities = capabilities; }

        public IEnumerable<string> ResolveCapabilities(IContent content) =>
            _capabilities.OrderBy(c => c.SortOrder).Where(c => c.IsCapable(content)).Select(c => c.Key).ToList();
    }
}
