// Stand-in for Optimizely CMS 12 (EPiServer.DataAbstraction): soft links, computed from the ContentReference properties of saved content.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer.Core;

namespace EPiServer.DataAbstraction
{
    public class SoftLink
    {
        public ContentReference OwnerContentLink { get; set; }
        public ContentReference ReferencedContentLink { get; set; }
    }

    public interface IContentSoftLinkRepository
    {
        IList<SoftLink> Load(ContentReference contentLink);
        IList<SoftLink> Load(ContentReference contentLink, bool reversed);
        void Save(ContentReference ownerContentLink, IEnumerable<SoftLink> softLinks);
    }

    public class DefaultContentSoftLinkRepository : IContentSoftLinkRepository
    {
        /// <summary>
        /// Links are kept only in this in-memory list, so they vanish when the process ends, unlike
        /// the CMS, whose soft link repository stores them in its database.
        /// </summary>
        private readonly List<SoftLink> _links = new List<SoftLink>();

        public IList<SoftLink> Load(ContentReference contentLink) => Load(contentLink, false);

        /// <summary>The links the content owns, or (reversed) the links that reference it.</summary>
        public IList<SoftLink> Load(ContentReference contentLink, bool reversed)
        {
            lock (_links) return _links.Where(l => (reversed ? l.ReferencedContentLink : l.OwnerContentLink).CompareToIgnoreWorkID(contentLink)).ToList();
        }

        public void Save(ContentReference ownerContentLink, IEnumerable<SoftLink> softLinks)
        {
            lock (_links)
            {
                _links.RemoveAll(l => l.OwnerContentLink.CompareToIgnoreWorkID(ownerContentLink));
                _links.AddRange(softLinks.Select(l => new SoftLink { OwnerContentLink = ownerContentLink.ToReferenceWithoutVersion(), ReferencedContentLink = l.ReferencedContentLink }));
            }
        }
    }

    /// <summary>
    /// Only properties typed ContentReference yield links here; the CMS's soft link indexing also
    /// finds links inside content areas, rich text and link collections.
    /// </summary>
    public static class SoftLinkIndexer
    {
        /// <summary>One link per ContentReference in the content's own properties.</summary>
        public static IEnumerable<SoftLink> GetLinks(IContent content) =>
            content.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(p => p.GetIndexParameters().Length == 0 && p.Name != nameof(IContent.ContentLink) && p.Name != nameof(IContent.ParentLink))
                .Select(p => p.GetValue(content) as ContentReference)
                .Where(r => !ContentReference.IsNullOrEmpty(r))
                .Select(r => new SoftLink { OwnerContentLink = content.ContentLink, ReferencedContentLink = r })
                .ToList();
    }
}
