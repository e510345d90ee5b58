/*
 * Takes over the children query for the asset pane. Requests about neither the "DIGI" provider nor
 * its entry point go to the built-in query. Folder listings also go to the built-in query, with
 * sorting cleared, and block listings come back empty. Every other request becomes a paged call to
 * the client's filtered navigation query, using the asset types and crops from the query string
 * and a page number derived from the requested range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brivenia.Optimizely.Constants;
using Brivenia.Optimizely.Models.Media;
using EPiServer;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery;
using EPiServer.Core;
using EPiServer.Framework;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ContentQuery;
using EPiServer.Shell.Rest;
using EPiServer.Shell.Services.Rest;
using Microsoft.AspNetCore.Http;
using static System.Math;

namespace Brivenia.Optimizely.UI
{
    [ServiceConfiguration(typeof(IContentQuery))]
    public class GetChildrenDefault : GetChildrenQuery
    {
        private readonly IBriveniaClient _client;
        private readonly ContentReference _root;
        private readonly IHttpContextAccessor _httpContextAccessor;

        public override int Rank => 10;
        public GetChildrenDefault(IContentQueryHelper queryHelper, IContentRepository contentRepository, LanguageSelectorFactory languageSelectorFactory, IHttpContextAccessor httpContextAccessor) : base(queryHelper, contentRepository, languageSelectorFactory)
        {
            // The client comes from the service locator rather than the constructor. The root is
            // looked up once and compared by ID in every query.
            _client = ServiceLocator.Current.GetInstance<IBriveniaClient>();
            _root = BriveniaContentProvider.GetEntryPoint();
            _httpContextAccessor = httpContextAccessor;
        }

        public override QueryRange<IContent> ExecuteQuery(IQueryParameters queryParams)
        {
            Validator.ThrowIfNull(nameof(queryParams), queryParams);
            var parameters = queryParams as ContentQueryParameters;
            if (parameters?.References != null)
            {
                // Only the first reference is checked, and the query is handed on when that
                // reference is from another provider and is not the root.
                if (parameters.References.FirstOrDefault()?.ProviderName != "DIGI"
                    && parameters.References.FirstOrDefault()?.ID != _root.ID)
                {
                    return base.ExecuteQuery(queryParams);
                }
            }

            var types = parameters?.AllParameters.GetValues("typeIdentifiers");

            // Below the root, children come from the content provider through the base query.
            if (parameters?.ReferenceId != null && parameters.ReferenceId.ID != _root.ID)
            {
                if (types != null && types.Contains("episerver.core.contentfolder"))
                {
                    queryParams.SortColumns = null;
                }

                return base.ExecuteQuery(queryParams);
            }

            if (types != null)
            {
                foreach (var type in types)
                {
                    switch (type)
                    {
                        case "episerver.core.contentfolder":
                            queryParams.SortColumns = null; //We need to allow all folders to show in the first query, which is limited to 50
                            return base.ExecuteQuery(queryParams);
                        case "episerver.core.blockdata":
                            // Blocks are not listed from this repository, so an empty range with a
                            // total of zero is returned.
                            return new ContentRange(new List<IContent>(), new ItemRange { Start = 0, End = 0, Total = 0 });
                    }
                }
            }


            var assetTypeIds = GetAssetTypeIds(parameters);
            var crops = GetCrops(parameters);

            // When the parameters carry no range, it is read from the request's Range header
            // instead.
            if (parameters != null && parameters.Range.Start == null)
            {
                parameters.Range = GetItemRange();
            }

            // Each call asks for at most 25 items. Only the first crop is passed on, and the sort
            // comes from "digiSort" or else the configured default.
            const int limit = 25;
            // End is inclusive, so End + 1 counts the items covered so far, and the page is that
            // count divided by 25, rounded up. Example: items 25-49 give End 49, then 50, then
            // page 2. Items 0-24 give page 1, and no range at all falls back to 25, which is also
            // page 1.
            var queryRangeStart = parameters?.Range?.End + 1 ?? limit;

            // Convert optimizely pagination to brivenia pagination
            var page = (int) Ceiling((double) queryRangeStart / limit);

            // Parameters for the current page that should be shown
            return _client.NavigationFilteredQuery(
                assetCollection: _root,
                references: parameters?.References,
                assetTypes: assetTypeIds,
                crop: crops.FirstOrDefault(),
                sort: string.IsNullOrEmpty(parameters?.AllParameters.Get("digiSort")) ? _client.Configuration.DefaultSorting : parameters.AllParameters.Get("digiSort"),
                limit: limit, page: page);
        }

        /// <summary>
        /// The "assetTypes" query values take precedence. Only when there are none are the
        /// "typeIdentifiers" image and video entries mapped to asset type constants; other
        /// identifiers are ignored, so the list may be empty.
        /// </summary>
        private List<int> GetAssetTypeIds(ContentQueryParameters parameters)
        {
            var Ids = new List<int>();

            var assetTypesValues = parameters.AllParameters.GetValues("assetTypes");
            if (assetTypesValues != null && assetTypesValues.Any())
            {
                foreach (var assetType in assetTypesValues)
                {
                    int.TryParse(assetType, out var parsed);
                    Ids.Add(parsed);
                }
            }

            if (Ids.Count > 0)
            {
                return Ids;
            }

            var types = parameters.AllParameters.GetValues("typeIdentifiers");
            if (types != null && types.Any())
            {
                foreach (var type in types)
                {
                    switch (type)
                    {
                        case "episerver.core.icontentimage":
                            Ids.Add(GlobalConstants.AssetTypes.Image);
                            break;
                        case "episerver.core.icontentvideo":
                            Ids.Add(GlobalConstants.AssetTypes.Video);
                            break;
                    }
                }
            }

            return Ids;
        }

        /// <summary>
        /// Returns the "crops" query values, or an empty list instead of null, so the caller can
        /// use FirstOrDefault without a null check.
        /// </summary>
        private IEnumerable<string> GetCrops(ContentQueryParameters parameters)
        {
            var crops = parameters.AllParameters.GetValues("crops");

            if (crops != null && crops.Any())
            {
                return crops;
            }

            return new List<string>();
        }

        /// <summary>
        /// Parses the HTTP Range header of the current request into an item range, so an active
        /// HTTP context is needed.
        /// </summary>
        private ItemRange GetItemRange()
        {
            return ItemRange.ReadHeaderFrom(_httpContextAccessor.HttpContext.Request);
        }
    }
}
