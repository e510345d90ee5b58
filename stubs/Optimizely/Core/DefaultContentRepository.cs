// Stand-in for Optimizely CMS 12 (EPiServer.Core): the in-memory content store that hands provider references to their content provider.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPiServer.Construction;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.Web;
using EPiServer.Web.Routing;

namespace EPiServer.Core
{
    public class ContentNotFoundException : EPiServerException
    {
        public ContentNotFoundException(ContentReference contentLink) : base($"Content with id {contentLink} was not found") { }
    }

    /// <summary>Host content (root, global assets folder, start page and what is saved) in memory; provider content through its provider.</summary>
    public class DefaultContentRepository : IContentRepository, IContentEvents
    {
        private readonly Dictionary<int, IContent> _items = new Dictionary<int, IContent>();
        private readonly IContentProviderManager _providers;
        private readonly IContentTypeRepository _types;
        private readonly IContentFactory _factory;
        private readonly IUrlSegmentGenerator _segments;
        private readonly IContentSoftLinkRepository _softLinks;
        private int _nextId;

        public event EventHandler<ContentEventArgs> PublishedContent;

        public DefaultContentRepository(IContentProviderManager providers, IContentTypeRepository types, IContentFactory factory, IUrlSegmentGenerator segments, IContentSoftLinkRepository softLinks)
        {
            _providers = providers; _types = types; _factory = factory; _segments = segments; _softLinks = softLinks;
            // Host content lives only in this dictionary, seeded here with the root, the global
            // assets folder and the start page, unlike CMS, which keeps content in its database.
            var site = SiteDefinition.Current;
            Seed<PageData>(site.RootPage, ContentReference.EmptyReference, "Root", "");
            Seed<ContentFolder>(site.GlobalAssetsRoot, site.RootPage, "SysGlobalAssets", "globalassets");
            Seed<PageData>(site.StartPage, site.RootPage, "Start", "start");
        }

        private void Seed<T>(ContentReference link, ContentReference parent, string name, string segment) where T : IContent
        {
            var content = (T)_factory.CreateContent(_types.Load(typeof(T)), new BuildingContext(_types.Load(typeof(T))) { ParentLink = parent });
            content.Name = name;
            content.ContentLink = link;
            content.ContentGuid = Guid.NewGuid();
            ((IRoutable)content).RouteSegment = segment;
            if (content is IVersionable versionable) versionable.Status = VersionStatus.Published;
            _items[link.ID] = content;
            _nextId = Math.Max(_nextId, link.ID);
        }

        private ProviderMap Map => _providers.ProviderMap;
        private static ILanguageSelector Auto(ILanguageSelector selector) => selector ?? LanguageSelector.AutoDetect();

        private IContent Load(ContentReference contentLink, ILanguageSelector selector)
        {
            if (ContentReference.IsNullOrEmpty(contentLink)) return null;
            if (contentLink.ProviderName != null) return Map.GetProvider(contentLink, false)?.LoadContent(contentLink, Auto(selector));
            // The selector is ignored and the stored instance itself is returned, unlike CMS,
            // which loads the language branch the selector picks and hands out read-only instances
            // that must be cloned before they are changed.
            lock (_items) return _items.TryGetValue(contentLink.ID, out var content) ? content : null;
        }

        private static T Cast<T>(IContent content, ContentReference contentLink) =>
            content is T typed ? typed : content == null ? throw new ContentNotFoundException(contentLink)
                : throw new EPiServerException($"Content with id {contentLink} is of type {content.GetType().Name}, not {typeof(T).Name}");

        public T Get<T>(ContentReference contentLink) where T : IContentData => Get<T>(contentLink, null);
        public T Get<T>(ContentReference contentLink, ILanguageSelector selector) where T : IContentData => Cast<T>(Load(contentLink, selector), contentLink);

        public T Get<T>(Guid contentGuid) where T : IContentData
        {
            IContent found;
            lock (_items) found = _items.Values.FirstOrDefault(c => c.ContentGuid == contentGuid);
            if (found == null)
                foreach (var provider in Map.Iterate())
                    if (provider.ResolveContent(contentGuid) is { } resolved && (found = Load(resolved.ContentLink, null)) != null) break;
            return Cast<T>(found, new ContentReference());
        }

        public bool TryGet<T>(Guid contentGuid, out T content) where T : IContentData
        {
            try { content = Get<T>(contentGuid); }
            catch (Exception) { content = default; }
            return content != null;
        }

        public bool TryGet<T>(ContentReference contentLink, out T content) where T : IContentData => TryGet(contentLink, null, out content);

        public bool TryGet<T>(ContentReference contentLink, ILanguageSelector selector, out T content) where T : IContentData
        {
            try { content = Load(contentLink, selector) is T typed ? typed : default; }
            catch (Exception) { content = default; }
            return content != null;
        }

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContentData
        {
            var provider = Map.GetProvider(contentLink, true);
            if (provider == null)
                lock (_items) return _items.Values.Where(c => contentLink.ProviderName == null && c.ParentLink.CompareToIgnoreWorkID(contentLink)).OfType<T>().ToList();
            var selector = LanguageSelector.AutoDetect();
            var references = provider.LoadChildrenReferencesAndTypes(contentLink, selector.Language?.Name, out _)?.Select(r => r.ContentLink).ToList() ?? new List<ContentReference>();
            return references.Count == 0 ? new List<T>() : provider.LoadContents(references, selector).OfType<T>().ToList();
        }

        public IContent GetBySegment(ContentReference parentLink, string urlSegment, ILanguageSelector selector)
        {
            var provider = Map.GetProvider(parentLink, true);
            if (provider == null)
                lock (_items) return _items.Values.FirstOrDefault(c => c.ParentLink.CompareToIgnoreWorkID(parentLink) && string.Equals((c as IRoutable)?.RouteSegment, urlSegment, StringComparison.OrdinalIgnoreCase));
            try
            {
                var match = provider.ListMatchingSegments(parentLink, urlSegment)?.FirstOrDefault(m => !ContentReference.IsNullOrEmpty(m.ContentLink));
                return match == null ? null : Load(match.ContentLink, match.Language != null ? new LanguageSelector(match.Language.Name) : selector);
            }
            catch (Exception) { return null; }
        }

        public T GetDefault<T>(ContentReference parentLink) where T : IContentData => GetDefault<T>(parentLink, 0, null);
        public T GetDefault<T>(ContentReference parentLink, int contentTypeID) where T : IContentData => GetDefault<T>(parentLink, contentTypeID, null);

        public T GetDefault<T>(ContentReference parentLink, int contentTypeID, ILanguageSelector selector) where T : IContentData
        {
            var contentType = contentTypeID > 0 ? _types.Load(contentTypeID) : _types.Load(typeof(T));
            var parent = Load(parentLink, selector);
            var provider = Map.GetProvider(parentLink, true);
            var content = provider != null ? provider.GetDefaultContent(parent, contentType.ID, Auto(selector))
                : _factory.CreateContent(contentType, new BuildingContext(contentType) { Parent = parent, ParentLink = parentLink, LanguageSelector = selector });
            return content is T typed ? typed : default;
        }

        public ContentReference Save(IContent content, SaveAction action) => Save(content, action, AccessLevel.Edit);

        /// <summary>
        /// The access level is never checked here, unlike CMS, which refuses the save when the
        /// current user lacks that access.
        /// </summary>
        public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
        {
            var publish = action == SaveAction.Publish;
            var provider = ContentReference.IsNullOrEmpty(content.ContentLink) ? Map.GetProvider(content.ParentLink, true) : Map.GetProvider(content.ContentLink, false);
            var link = provider != null ? provider.Save(content, action) : SaveLocal(content, publish);

            // Only the published event is raised, after the save; CMS also raises events such as
            // saving, saved and publishing.
            if (publish) PublishedContent?.Invoke(this, new ContentEventArgs(content) { ContentLink = link });
            return link;
        }

        private ContentReference SaveLocal(IContent content, bool publish)
        {
            lock (_items)
            {
                if (ContentReference.IsNullOrEmpty(content.ContentLink)) content.ContentLink = new ContentReference(++_nextId);
                if (content.ContentGuid == Guid.Empty) content.ContentGuid = Guid.NewGuid();
                if (content is IRoutable routable && string.IsNullOrEmpty(routable.RouteSegment)) routable.RouteSegment = UniqueSegment(content);
                if (content is IVersionable versionable) versionable.Status = publish ? VersionStatus.Published : VersionStatus.CheckedOut;
                // Each save overwrites the item in place and the reference without a version is
                // returned, unlike CMS, which keeps each save as a content version and returns its
                // versioned reference.
                _items[content.ContentLink.ID] = content;
            }
            _softLinks.Save(content.ContentLink, SoftLinkIndexer.GetLinks(content));
            return content.ContentLink.ToReferenceWithoutVersion();
        }

        private string UniqueSegment(IContent content)
        {
            var segment = _segments.Create(content.Name ?? "content");
            var taken = _items.Values.Where(c => c != content && c.ParentLink.CompareToIgnoreWorkID(content.ParentLink)).Select(c => (c as IRoutable)?.RouteSegment).ToHashSet(StringComparer.OrdinalIgnoreCase);
            var unique = segment;
            for (var i = 1; taken.Contains(unique); i++) unique = $"{segment}{i}";
            return unique;
        }

        public ContentReference Copy(ContentReference source, ContentReference destination, AccessLevel requiredSourceAccess, AccessLevel requiredDestinationAccess, bool publishOnDestination)
        {
            // With no provider at the source or the destination this throws, unlike CMS, which
            // also copies host content in its own store.
            var provider = Map.GetProvider(source, false) ?? Map.GetProvider(destination, true) ?? throw new EPiServerException("Only a content provider copies content here.");
            return provider.Copy(source, destination, publishOnDestination, requiredSourceAccess);
        }
    }
}
