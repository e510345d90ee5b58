/*
 * Registers an edit-mode search provider that answers CMS file searches from the Brivenia client
 * instead of the CMS index. The client is injected alongside the services the base class needs to
 * turn content into search results, and Search hands each hit to the base CreateSearchResult.
 * Results appear in the "CMS/Files" area under the "DIGI" category with their own icon class.
 */
using System.Collections;
using System.Collections.Generic;
using Brivenia.Optimizely.Models.Media;
using EPiServer;
using EPiServer.Cms.Shell.Search;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using EPiServer.Shell;
using EPiServer.Shell.Search;
using EPiServer.Web;
using EPiServer.Web.Routing;
namespace Brivenia.Optimizely
{
    [SearchProvider]
    public class BriveniaSearchProvider : ContentSearchProviderBase<IBriveniaContent, ContentType>, ISearchProvider
    {
		private readonly IBriveniaClient _client;
        
        public BriveniaSearchProvider(
            IBriveniaClient Client,
            LocalizationService localizationService,
            ISiteDefinitionResolver siteDefinitionResolver,
            IContentTypeRepository<ContentType> contentTypeRepository,
            EditUrlResolver editUrlResolver,
            ServiceAccessor<SiteDefinition> currentSiteDefinition,
            IContentLanguageAccessor languageResolver,
            IUrlResolver urlResolver,
            ITemplateResolver templateResolver,
            UIDescriptorRegistry uiDescriptorRegistry) :
            base(
                localizationService,
                siteDefinitionResolver,
                contentTypeRepository,
                editUrlResolver,
                currentSiteDefinition,
                languageResolver,
                urlResolver,
                templateResolver,
                uiDescriptorRegistry)
        {
            _client = Client;
        }
        
        public override IEnumerable<SearchResult> Search(Query query)
        {
            // Runs lazily, so the client is queried only when results are enumerated; the query
            // text is passed with a null second argument, and any hit that is not IBriveniaContent
            // is passed on as null by the cast.
            foreach (var content in _client.Search(query.SearchQuery, null))
            {
                yield return this.CreateSearchResult(content as IBriveniaContent);
            }
        }

        public override string Area => "CMS/Files";

        /// <summary>
        /// Matches BriveniaContentProvider.KEY.
        /// </summary>
        public override string Category => "DIGI";

        protected override string IconCssClass => "brivenia-search-icon";
    }
}
