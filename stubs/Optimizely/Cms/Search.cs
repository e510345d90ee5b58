// Stand-in for Optimizely CMS 12 (EPiServer.Cms.Shell.Search): the base of content search providers.
using System.Collections.Generic;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.Search;
using EPiServer.Web;
using EPiServer.Web.Routing;

namespace EPiServer.Cms.Shell.Search
{
    public abstract class ContentSearchProviderBase<TContent, TContentType> : ISearchProvider where TContentType : ContentType
    {
        protected ContentSearchProviderBase(LocalizationService localizationService, ISiteDefinitionResolver siteDefinitionResolver,
            IContentTypeRepository<TContentType> contentTypeRepository, EditUrlResolver editUrlResolver, ServiceAccessor<SiteDefinition> currentSiteDefinition,
            IContentLanguageAccessor languageResolver, IUrlResolver urlResolver, ITemplateResolver templateResolver, UIDescriptorRegistry uiDescriptorRegistry)
        {
            // Only the edit url resolver is kept and every other service is ignored in this stub,
            // whereas the CMS's base keeps and uses them.
            EditUrlResolver = editUrlResolver;
        }

        protected EditUrlResolver EditUrlResolver { get; }

        public abstract string Area { get; }
        public abstract string Category { get; }
        protected virtual string IconCssClass => null;

        public abstract IEnumerable<SearchResult> Search(Query query);

        /// <summary>A result naming the content, linking to its edit view, with its reference and language as metadata.</summary>
        protected virtual SearchResult CreateSearchResult(TContent content)
        {
            var item = (IContent)content;
            var result = new SearchResult(EditUrlResolver.GetEditViewUrl(item.ContentLink), item.Name, (item as IContentMedia)?.MimeType)
            {
                IconCssClass = IconCssClass,
                Language = (item as ILocalizable)?.Language?.Name,
            };
            result.Metadata["id"] = item.ContentLink.ToString();
            result.Metadata["parentId"] = item.ParentLink?.ToString();
            return result;
        }
    }
}
