/*
 * Declares the client the connector's code uses to reach the DAM. It covers the configuration and
 * folder dictionaries, start-up and the connection check, and editor notification. It also covers
 * queries and searches that return CMS content, asset reads, and writes of crops and assets.
 * Finally, it covers removal of cached content, blobs and database rows.
 * BriveniaIntegrationAuthorizedFilter resolves it from the service locator only to read the
 * webhook guid from Configuration.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Brivenia.Optimizely.Configuration;
using Brivenia.Optimizely.Models;
using Brivenia.Optimizely.Models.Internal;
using Brivenia.Optimizely.Models.Media;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery;
using EPiServer.Core;
using EPiServer.Shell.Services.Rest;

namespace Brivenia.Optimizely
{
    /// <summary>
    /// The connector's client of the Brivenia DAM, as jobs, UI, controllers and site code use it.
    /// </summary>
    public interface IBriveniaClient
    {
        /// <summary>
        /// When Configuration.BriveniaWebhook or its Guid is null or empty,
        /// BriveniaIntegrationAuthorizedFilter refuses every request with 401, whatever
        /// Authorization header it carries.
        /// </summary>
        BriveniaClientConfiguration Configuration { get; }
        Language CurrentLanguage { get; }
        Dictionary<string, ContentFolder> Folders { get; }
        /// <summary>
        /// Maps each key to a list of folders, whereas Folders maps each key to a single folder.
        /// </summary>
        Dictionary<string, List<ContentFolder>> ParentFolders { get; }

        void Initialize();
        bool ConnectionCheck();
        /// <summary>
        /// In BriveniaClient an empty channelName means the connector's own channel, and failures
        /// are logged rather than thrown.
        /// </summary>
        void NotifyEditor(string type, string subject, string content = "", string channelName = "");

        /// <summary>
        /// The optional arguments default to null, except limit and page, which default to -1.
        /// </summary>
        ContentRange NavigationFilteredQuery(ContentReference assetCollection, IEnumerable<ContentReference> references, List<int> assetTypes = null, string crop = null, string sort = null, int limit = -1, int page = -1, Dictionary<string, string> optionalFilters = null);
        IEnumerable<IContent> Search(string query, ContentReference parent = null);
        IEnumerable<IContent> Search(AssetQueryParameters query, ContentReference parent = null);
        IEnumerable<IContent> SearchAdvanced(Dictionary<string, string> optionalFilters = null, ContentReference parent = null);
        IEnumerable<ContentReference> GetListItemChanges(DateTime startDate, DateTime endDate, int folderId = 0);
        IEnumerable<string> GetFolderBreadcrumbs(IList<ContentReference> folderReferences);

        IList<GetChildrenReferenceResult> GetChildrenReferences(ContentReference parent);
        IContent GetContentAsset(ContentReference contentLink, ContentReference parent = null, int languageId = 0);
        IEnumerable<IContent> GetContentAssets(IList<ContentReference> ids, ContentReference parent, int languageId = 0);
        IContent CreateFakeAsset(ContentReference contentLink, ContentReference entryPoint);
        IEnumerable<IBriveniaImage> GetSiblings(ContentReference asset, CultureInfo language = null);
        List<DigiAsset> GetAllAssetIds();
        BriveniaSystemVersion GetBriveniaSystemVersion();

        bool CreateCrop(Crop crop, IBriveniaImage asset);
        bool SaveAsset(IBriveniaContent content);
        void AddAssetToFolder(ContentReference asset, ContentReference folder, bool isNewUploadedAsset = false, int? languageId = null);
        void AddContentToDb(List<int> assetIds);

        /// <summary>
        /// bothParent defaults to true, as it does in RemoveCachedContent.
        /// </summary>
        void RemoveAsset(ContentReference assetReference, bool bothParent = true);
        void RemoveCachedContent(ContentReference contentReference, bool bothParent = true);
        bool DeleteBlobs(int assetId);
        void DeleteDatabaseEntry(int baseId, int itemTypeId = 0);
        void TruncateDatabase();
        void NotifyAdminIfAssetHasBeenDeletedFromDAM(int assetId);
    }
}
