/*
 * Wraps calls to the Brivenia DAM for the Optimizely integration. Most queries fill a
 * SearchParameters object that names a stored search and pass it to the search service. Other
 * calls send admin-service or job-service HTTP requests built by serviceHttpWrapper, each carrying
 * the key read from AccessKey. Metafield, upload, batch-update and metadata-value work goes to the
 * service injected for it. FetchAllConfiguration puts the config search, media formats, metafields
 * and sort fields into one EpiserverConfig. AccessKey, GetMetafieldsByGroupId and
 * FetchAllConfiguration block on async calls through .Result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Brivenia.BatchUpdate;
using Brivenia.BatchUpdate.Models;
using Brivenia.Extensions;
using Brivenia.HttpAbstraction;
using Brivenia.Metadata;
using Brivenia.Metadata.RequestModels.UpdateModels;
using Brivenia.Metadata.ResponseModels;
using Brivenia.Models;
using Brivenia.Models.Search;
using Brivenia.Optimizely.Extensions;
using Brivenia.Optimizely.Models;

namespace Brivenia.Optimizely
{
    public class BriveniaServiceWrapper
    {
        private readonly IDamAuthenticationService authService;
        private readonly IBatchUpdateClient batchUpdateClient;
        private readonly IMetadataValueService metadataValueService;
        private readonly IMetaFieldService metaFieldService;
        private readonly ISearchService searchService;
        private readonly ServiceHttpWrapper serviceHttpWrapper;
        private readonly IUploadService uploadService;

        /// <summary>
        /// Stores each injected service. Nothing is called until a method runs, so constructing the
        /// wrapper makes no requests.
        /// </summary>
        public BriveniaServiceWrapper(
            ISearchService searchService,
            IDamAuthenticationService authService,
            IMetaFieldService metaFieldService,
            IMetadataValueService metadataValueService,
            ServiceHttpWrapper serviceHttpWrapper,
            IUploadService uploadService,
            IBatchUpdateClient batchUpdateClient)
        {
            this.searchService = searchService;
            this.authService = authService;
            this.metaFieldService = metaFieldService;
            this.serviceHttpWrapper = serviceHttpWrapper;
            this.uploadService = uploadService;
            this.batchUpdateClient = batchUpdateClient;
            this.metadataValueService = metadataValueService;
        }

        /// <summary>
        /// Runs the async key lookup on the thread pool and blocks until it returns. Each read
        /// fetches the key again, so a method that builds a request reads it once per request.
        /// </summary>
        public string AccessKey
        {
            get { return Task.Run(async () => await authService.GetAccessKey()).Result; }
        }

        public async Task<MetadataResponse> GetMetagroups(MetadataRequest metadataRequest)
        {
            // Posts the metadata request as JSON to the admin service's editor endpoint and
            // returns only the deserialized body.
            var (client, request) = serviceHttpWrapper.GetClientAndRequest(ServiceType.AdminService, "/api/metadata/editor");

            request.AddAccessKey(AccessKey).AddJsonBody(metadataRequest);
            var response = await client.PostAsync<MetadataResponse>(request);
            return response.Data;
        }
        public async Task<SearchResponse<T>?> GetEpiserverAssets<T>(List<int>? assetIds = null, int episerverMainSearchFolder = -1, int sCatalogFolderId = -1,
            List<int>? sMenu = null, List<int>? assetType = null, string? freetext = null, string? sort = null,
            string cropname = null, int page = -1, int limit = -1, Dictionary<string, string> optionalFilters = null,
            bool addAdditionalFields = false, int? languageId = null)
        {
            // The page 1 and size 12 given here are replaced by the Page and PageSize values set
            // at the end of the method.
            var parameters = new SearchParameters("GetEpiserverAssets", 1, 12, null);

            // A null assetIds list is sent as an empty list, so the sAssetId key is always
            // present.
            parameters.Add("sAssetId", assetIds ?? new List<int>());
            if (languageId.HasValue) parameters.Add("language", languageId.Value);
            // The -1 default means no folder filter, and the key is then sent with a null value
            // rather than left out. The same holds for sCatalogFolderId below.
            parameters.Add("sChannelFolderId", episerverMainSearchFolder > -1 ? episerverMainSearchFolder.ToString() : null);
            parameters.Add("sCatalogFolderId", sCatalogFolderId > -1 ? sCatalogFolderId.ToString() : null);

            if (assetType != null && assetType.Any()) parameters.Add("sAssetType", assetType);
            if (optionalFilters != null)
            {
                // Caller filters are added in the dictionary's own order, before the fixed
                // freetext, sort and crop keys.
                foreach (KeyValuePair<string, string> filter in optionalFilters)
                    parameters.Add(filter.Key, filter.Value);
            }

      
            if (sMenu != null && sMenu.Count > 0)
                parameters.Add("sMenu", sMenu);

            parameters.Add("freetext", freetext);

            // The sort name is used as the parameter key itself with the value "1". For example,
            // sort "NameAsc" adds NameAsc=1.
            if (!string.IsNullOrEmpty(sort)) parameters.Add(sort, "1");

            // Sends the crop name both as given and with each colon escaped as "\:". For example,
            // "16:9" is sent as "16:9" and "16\:9".
            if (!string.IsNullOrEmpty(cropname)) parameters.Add("CropName", new List<string> {cropname, cropname.Replace(":", "\\:")});

            // sPrevref=0 is added only when no crop name is given and addAdditionalFields is
            // false.
            if (string.IsNullOrEmpty(cropname) && !addAdditionalFields) parameters.Add("sPrevref", "0");


            // A negative page or limit falls back to page 1 with 25 items.
            parameters.Page = page > -1 ? page : 1;
            parameters.PageSize = limit > -1 ? limit : 25;

            return await searchService.Search<T>(parameters);
        }
        public async Task<TreeNodesResponse?> GetFolders(int metaFieldLabelId)
        {
            // A label id of 0 returns null at once, without any request.
            if (metaFieldLabelId == 0) return null;

            // Fetches the tree nodes for the label id from the admin service with a GET request.
            var (client, request) = serviceHttpWrapper.GetClientAndRequest(ServiceType.AdminService, "/api/tree/nodes/labelId/" + metaFieldLabelId.ToString());
            request.AddAccessKey(AccessKey);
            var response = await client.GetAsync<TreeNodesResponse>(request);
            return response.Data;
        }

        public async Task<SearchResponse<T>?> GetEpiserverAssetChanges<T>(DateTime fromDate, DateTime toDate)
        {
            var parameters = new SearchParameters("GetModifiedAssets", 1, 12, null);

            parameters.Page = 1;
            // The very large page size makes one page hold every asset whose lastChangeDate falls
            // between the two dates.
            parameters.PageSize = 9999999;

            parameters.SetDateBetween("lastChangeDate", fromDate, toDate);

            return await searchService.Search<T>(parameters);
        }

        public async Task<SearchResponse<T>?> GetAllEpiserverAssets<T>(int sChannelFolderId = -1)
        {
            // The search name goes in the fourth constructor argument here, not the first as in
            // GetEpiserverAssets. PageSize int.MaxValue returns the whole folder in one page.
            var parameters = new SearchParameters(null, 1, 12, "GetAssetsInChannelFolder");
            parameters.PageSize = int.MaxValue;
            parameters.Add("channelFolderId", sChannelFolderId);
            return await searchService.Search<T>(parameters);
        }

        public async Task<IEnumerable<AssetIdAndType>?> GetAssetsIDsAndTypes(int layoutFolderId, int sMenu)
        {
            // An sMenu of -1 means no menu filter. Any other value switches to the folder-and-menu
            // search and adds the menu parameters.
            var parameters = new SearchParameters(null, 1, 12, sMenu != -1 ? "GetAssetsInChannelFolderAndMenu" : "GetAssetsInChannelFolder");
            parameters.PageSize = int.MaxValue;
            parameters.Add("channelFolderId", layoutFolderId);

            // Brivenia expects a positive value for the menu id
            if (sMenu != -1)
            {
                // For example, sMenu -7 is sent as menuId 7.
                parameters.Add("menuId", Math.Abs(sMenu));
                parameters.Add("metafieldId", "50188"); //This value will stay constant between systems as we have placed this value on all installations.
            }

            var response = await searchService.Search<AssetIdAndType>(parameters);
            // Returns null when the search response is null. Otherwise it returns the items, each
            // with an asset id and type.
            return response?.Items;
        }

        public async Task<IEnumerable<int>?> GetSiblings(int layoutfolderid, int assetid)
        {
            // Finds the assets under the parent asset within the layout folder, all in one page,
            // and returns only their ids.
            var parameters = new SearchParameters("GetSiblings", page: 1, pageSize: 12, null);
            parameters.PageSize = int.MaxValue;
            parameters.Add("sLayoutFolderId", layoutfolderid);
            parameters.Add("sParentAssetId", assetid);

            var response = await searchService.Search<AssetIdAndType>(parameters);
            return response?.Items.Select(itm => itm.AssetId);
        }

        public async Task<List<MetaFieldResponse>> GetMetafieldsAndLabels()
        {
            return await metaFieldService.GetAllMetaFields();
        }

        /// <summary>
        /// Blocks on the full metafield list and filters it by group id in memory, so each call
        /// fetches every metafield.
        /// </summary>
        public List<MetaFieldResponse> GetMetafieldsByGroupId(int metafieldGroupId)
        {
            return GetMetafieldsAndLabels().Result
                .Where(m => m.GroupId == metafieldGroupId).ToList();
        }

        public async Task<BriveniaSystemVersion?> GetBriveniaSystemVersion()
        {
            // Calls GetSystemVersion on the search service with the method name and access key as
            // query parameters.
            var (client, request) = serviceHttpWrapper.GetSearchServiceClient();
            request.AddQueryParameter("method", "GetSystemVersion").AddAccessKey(AccessKey);
            var response = await client.GetAsync<BriveniaSystemVersion>(request);

            if (!response.IsSuccessful)
            {
                // A failed request gives an object with Success false instead of null, so callers
                // can check Success alone.
                return new BriveniaSystemVersion() {Success = false};
            }

            return response.Data;
        }

        /// <summary>
        /// Passes the stream, names and optional progress listener straight to the upload service.
        /// </summary>
        public async Task<UploadResponse?> UploadFile(Stream fileStream, string? fileName, string? computerName, IUploadProgressListener? listener = null)
        {
            return await uploadService.Upload(fileStream, fileName, computerName, listener);
        }

        public async Task<ResponseCrop?> CreateCrop(int CropPreviewWidth, int CropPreviewHeight, int CropX, int CropY, int CropWidth, int CropHeight, int Source, int Target = 0)
        {
            // The crop is a job-service POST with every value in the query string. Target defaults
            // to 0, which is sent as targetAssetId=0.
            var (client, request) = serviceHttpWrapper.GetClientAndRequest(ServiceType.JobService, "JobService.js");

            request
                .AddQueryParameter("method", "CropImageAssetToNewAsset")
                .AddQueryParameter("cropPreviewWidth", CropPreviewWidth)
                .AddQueryParameter("cropPreviewHeight", CropPreviewHeight)
                .AddQueryParameter("cropX", CropX)
                .AddQueryParameter("cropY", CropY)
                .AddQueryParameter("cropWidth", CropWidth)
                .AddQueryParameter("cropHeight", CropHeight)
                .AddQueryParameter("sourceAssetId", Source)
                .AddQueryParameter("targetAssetId", Target)
                .AddAccessKey(AccessKey);

            var response = await client.PostAsync<ResponseCrop>(request);
            if (!response.IsSuccessful)
            {
                // On a failed request the transport exception goes into Errors with Success false,
                // so no exception is thrown here.
                return new ResponseCrop {Success = false, Errors = response.Exception};
            }

            return response.Data;
        }

        /// <summary>
        /// Builds a map from each sort field id to a readable label. An empty map is returned when
        /// the request fails or no sort fields come back.
        /// </summary>
        public async Task<Dictionary<string, string>> GetSortFields()
        {
            var (client, request) = serviceHttpWrapper.GetClientAndRequest(ServiceType.JobService, "SearchService.js");

            request
                .AddQueryParameter("method", "GetSortFields")
                .AddQueryParameter("searchName", "GetEpiserverAssets")
                .AddAccessKey(AccessKey);

            var response = await client.PostAsync<SortFields>(request);
            var result = new Dictionary<string, string>();
            if (response.IsSuccessful)
            {
                if (response.Data.sortfields?.Count > 0)
                {
                    var keys = response.Data.sortfields.Select(x => x.ascendingId).ToList();
                    // Both the ascending and the descending id of every sort field become keys.
                    // Because Dictionary.Add throws on a duplicate key, all ids must be distinct.
                    keys.AddRange(response.Data.sortfields.Select(t => t.descendingId).ToList());

                    // Keys are added in descending string order.
                    foreach (var val in keys.OrderByDescending(t => t))
                    {
                        // A space is put before each capital letter, the text is split on spaces
                        // and the first piece is dropped. For example, "SortByNameAsc" becomes "
                        // Sort By Name Asc", the leading empty piece is dropped, and the label is
                        // "Sort By Name Asc". For "nameAsc" the dropped piece is "name", which
                        // leaves "Asc".
                        result.Add(val, string.Join(" ", Regex.Replace(val, "([A-Z])", " $1", RegexOptions.Compiled).Split(' ').Skip(1)));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Runs synchronously, blocking on each async call in turn. It returns null when the config
        /// search finds nothing, before any other call is made.
        /// </summary>
        public EpiserverConfig? FetchAllConfiguration(int? languageId = null)
        {
            var parameters = new SearchParameters("BriveNia_System_Configs", 1, 12, null);
            if (languageId.HasValue) parameters.Add("language", languageId.Value);
            var config = searchService.Search<EpiserverConfig>(parameters).Result.Items?.FirstOrDefault();
            if (config == null) return null;

            // Media formats are limited to the config's EditorQualities ids. An empty list loads
            // all formats instead, as GetMediaFormats decides.
            config.Formats = GetMediaFormats<MediaFormat>(config.EditorQualities, -1, -1).Result.Items?.ToList();
            config.MetaFieldItems = GetMetafieldsAndLabels().Result;
            config.SortFields = GetSortFields().Result;
            return config;
        }

        public async Task<EpiserverConfig?> GetLanguageConfiguration(int languageId)
        {
            // Returns only the first config entry for the language, without the formats,
            // metafields and sort fields that FetchAllConfiguration adds.
            var parameters = new SearchParameters("BriveNia_System_Configs", 1, 12, null);
            parameters.Add("language", languageId);

            var response = await searchService.Search<EpiserverConfig>(parameters);
            return response.Items?.FirstOrDefault();
        }

        public async Task<List<BatchUpdateResponse>> UpdateAssetFolders(int itemId, int metafieldLabelId, List<int> values)
        {
            // Builds one update batch part for a single asset. It sends the int list as the
            // metafield value for the given label id.
            var batch = new Batch(new BatchPart
            {
                ItemIds = { itemId }, // Asset Id
                Target = "asset",
                BatchType = BatchType.Update,
                Values =
                {
                    new IntListBatchValue("metafield", values,
                        new BatchLabelIdProperties(metafieldLabelId)),
                }
            });

            // Returns one response entry for each result the batch client reports.
            return await batchUpdateClient.ApplyBatch(batch);
        }

        #region Helper Functions

        public async Task UpdateMetadata(List<MetadataUpdate> metadataUpdateList)
        {
            await metadataValueService.ApplyUpdate(metadataUpdateList);
        }
        #endregion


        /// <summary>
        /// The page and limit arguments do not reach the search. PageSize is always int.MaxValue,
        /// so every matching format comes back in one page.
        /// </summary>
        private async Task<SearchResponse<T>?> GetMediaFormats<T>(List<int> mediaFormatId, int page = -1, int limit = -1)
        {
            var parameters = new SearchParameters("GetMediaFormat", 1, 12, null);

            parameters.PageSize = int.MaxValue;

            // We need to only search for specified format ids if we dont want to show all image formats
            if (mediaFormatId.Any())
            {
                parameters.Add("mediaFormatId", mediaFormatId);
            }
            else
            {
                // With no ids, the allMediaFormatIds flag asks for every format instead of sending
                // an empty id list.
                parameters.Add("allMediaFormatIds", 0);
            }

            return await searchService.Search<T>(parameters);
        }
    }
}
