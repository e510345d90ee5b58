// Stand-in for Optimizely CMS 12 (EPiServer.Core): content providers, the provider map and the provider manager.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Linq;
using EPiServer.Construction;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.ServiceLocation;

namespace EPiServer.Core
{
    public class GetChildrenReferenceResult
    {
        public ContentReference ContentLink { get; set; }
        public bool IsLeafNode { get; set; }
        public Type ModelType { get; set; }
    }

    public class MatchingSegmentResult
    {
        public ContentReference ContentLink { get; set; }
        public CultureInfo Language { get; set; }
    }

    public class ContentResolveResult
    {
        public ContentReference ContentLink { get; set; }
        public Guid UniqueID { get; set; }
        public Uri ContentUri { get; set; }
    }

    public class CacheSettings
    {
        public bool CancelCaching { get; set; }
    }

    public class ContentProviderDependencyHelper
    {
        public IContentFactory ContentFactory => ServiceLocator.Current.GetInstance<IContentFactory>();
        public IContentTypeRepository ContentTypeRepository => ServiceLocator.Current.GetInstance<IContentTypeRepository>();
    }

    /// <summary>Serves the content under its entry point; the repository hands it every reference carrying its name.</summary>
    public abstract class ContentProvider
    {
        public string Name { get; private set; }
        public virtual string ProviderKey => Name;
        public ContentReference EntryPoint { get; protected set; } = ContentReference.EmptyReference;
        protected ContentProviderDependencyHelper DependencyHelper { get; } = new ContentProviderDependencyHelper();

        public virtual void Initialize(string name, NameValueCollection config)
        {
            Name = name;
            if (config?["EntryPoint"] is { } entry) EntryPoint = ContentReference.Parse(entry);
        }

        protected internal abstract IContent LoadContent(ContentReference contentLink, ILanguageSelector languageSelector);

        protected internal virtual IEnumerable<IContent> LoadContents(IList<ContentReference> contentReferences, ILanguageSelector selector) =>
            contentReferences.Select(r => LoadContent(r, selector)).Where(c => c != null).ToList();

        protected internal virtual IList<GetChildrenReferenceResult> LoadChildrenReferencesAndTypes(ContentReference contentLink, string languageID, out bool languageSpecific)
        {
            languageSpecific = false;
            return new List<GetChildrenReferenceResult>();
        }

        protected internal virtual ContentResolveResult ResolveContent(ContentReference contentLink) => null;
        protected internal virtual ContentResolveResult ResolveContent(Guid contentGuid) => null;
        protected internal virtual IList<MatchingSegmentResult> ListMatchingSegments(ContentReference parentLink, string urlSegment) => new List<MatchingSegmentResult>();

        protected virtual void SetCacheSettings(ContentReference contentReference, IEnumerable<GetChildrenReferenceResult> children, CacheSettings cacheSettings) { }
        protected virtual void SetCacheSettings(IContent content, CacheSettings cacheSettings) { }

        protected virtual Uri ConstructContentUri(int contentTypeId, ContentReference contentLink, Guid contentGuid) =>
            new Uri($"epi.cms.contentprovider://{ProviderKey}/{contentGuid:N}");

        public virtual ContentReference Save(IContent content, SaveAction action) => throw new NotSupportedException($"The content provider '{Name}' does not save content.");
        public virtual ContentReference Copy(ContentReference contentLink, ContentReference destinationLink, bool publishOnDestination, AccessLevel requiredSourceAccess) =>
            throw new NotSupportedException($"The content provider '{Name}' does not copy content.");
        public virtual void DeleteChildren(ContentReference contentLink, bool forceDelete) { }
        public virtual void MoveToWastebasket(ContentReference contentLink, string deletedBy) { }

        public virtual IContent GetDefaultContent(IContent parentContent, int contentTypeID, ILanguageSelector languageSelector)
        {
            var contentType = DependencyHelper.ContentTypeRepository.Load(contentTypeID);
            return DependencyHelper.ContentFactory.CreateContent(contentType, new BuildingContext(contentType) { Parent = parentContent, LanguageSelector = languageSelector }) as IContent;
        }
    }

    public class ProviderMap
    {
        private readonly List<ContentProvider> _providers = new List<ContentProvider>();

        public void AddProvider(ContentProvider provider)
        {
            lock (_providers)
            {
                _providers.RemoveAll(p => p.ProviderKey == provider.ProviderKey);
                _providers.Add(provider);
            }
        }

        public ContentProvider GetProvider(string providerName)
        {
            lock (_providers) return _providers.FirstOrDefault(p => string.Equals(p.ProviderKey, providerName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The provider a reference belongs to: by its provider name, or the one attached at it as entry point.</summary>
        public ContentProvider GetProvider(ContentReference contentLink, bool includeEntryPoint)
        {
            if (ContentReference.IsNullOrEmpty(contentLink)) return null;
            if (contentLink.ProviderName != null) return GetProvider(contentLink.ProviderName);
            lock (_providers) return includeEntryPoint ? _providers.FirstOrDefault(p => p.EntryPoint.CompareToIgnoreWorkID(contentLink)) : null;
        }

        public IEnumerable<ContentProvider> Iterate() { lock (_providers) return _providers.ToList(); }
    }

    public interface IContentProviderManager
    {
        ProviderMap ProviderMap { get; }
        ContentProvider GetProvider(string providerName);
    }

    /// <summary>Holds the attached providers; the CMS start-up attaches those configured under "EPiServer:Cms:ContentProviders" (Name, Type, EntryPoint).</summary>
    public class DefaultContentProviderManager : IContentProviderManager
    {
        public void AttachConfiguredProviders(Microsoft.Extensions.Configuration.IConfiguration configuration)
        {
            foreach (var section in configuration.GetSection("EPiServer:Cms:ContentProviders").GetChildren())
            {
                var provider = (ContentProvider)Activator.CreateInstance(Type.GetType(section["Type"], true));
                provider.Initialize(section["Name"], new NameValueCollection { { "EntryPoint", section["EntryPoint"] } });
                ProviderMap.AddProvider(provider);
            }
        }

        public ProviderMap ProviderMap { get; } = new ProviderMap();
        public ContentProvider GetProvider(string providerName) => ProviderMap.GetProvider(providerName);
    }
}
