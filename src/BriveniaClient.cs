using Brivenia.Helpers;
using Brivenia.Metadata.RequestModels.UpdateModels;
using Brivenia.Metadata.ResponseModels;
using Brivenia.Models.Search;
using Brivenia.Optimizely.Attributes;
using Brivenia.Optimizely.BlobHandling;
using Brivenia.Optimizely.Configuration;
using Brivenia.Optimizely.Constants;
using Brivenia.Optimizely.Constants.Enums;
using Brivenia.Optimizely.Database.Models;
using Brivenia.Optimizely.Database.Repositories;
using Brivenia.Optimizely.Extensions;
using Brivenia.Optimizely.Helpers;
using Brivenia.Optimizely.Helpers.Internal;
using Brivenia.Optimizely.Models;
using Brivenia.Optimizely.Models.Internal;
using Brivenia.Optimizely.Models.Media;
using EPiServer;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery;
using EPiServer.Core;
using EPiServer.Core.Routing.Internal;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.Editor;
using EPiServer.Framework.Blobs;
using EPiServer.Framework.Cache;
using EPiServer.Framework.Localization;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Services.Rest;
using EPiServer.Web.Routing;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using EPiServer.Construction;
using EPiServer.Security;


namespace Brivenia.Optimizely
{
    // ReSharper disable once ClassNeverInstantiated.Global - The class is instantiated through the ServiceLocator
    [EPiServer.ServiceLocation.ServiceConfiguration(typeof(IBriveniaClient), Lifecycle = ServiceInstanceScope.Transient)]
    public partial class BriveniaClient : IBriveniaClient
    {
        protected IContentRepository _contentRepo { get; set; }
        protected IContentTypeRepository _typeRepo { get; set; }
        protected IContentFactory _contentFactory { get; set; }
        protected IBlobFactory _blobFactory { get; set; }
        protected IMediaUrlSegmentProvider _segmentProvider { get; set; }

        /// <summary>
        /// The service is registered as Transient, so these folder maps and the connection state
        /// belong to each resolved instance.
        /// </summary>
        public List<Language> Languages { get; set; }
        public Dictionary<string, ContentFolder> Folders { get; set; }
        public Dictionary<string, List<ContentFolder>> ParentFolders { get; set; }
        public Dictionary<string, MetaFieldResponse> MetafieldLabelIdCropping { get; set; }
        public bool ConnectionStatus { get; set; }
        public DateTime ConnectionDownLastChecked { get; set; }
        public DateTime ConnectionDownLastReported { get; set; }
        public Language CurrentLanguage => GetBriveniaLanguage();
        public BriveniaClientConfiguration Configuration => _clientConfiguration;

        private readonly BriveniaClientConfiguration _clientConfiguration;
        private readonly BriveniaServiceWrapper _wrapper;
        /// <summary>
        /// Static, so the text is translated once, when the type initialises, and shared by all
        /// instances.
        /// </summary>
        private static string ConnectionUnavailableMessage = BriveniaExtensions.UITranslate(LocalizationService.Current, "/brivenia/messages/error/lostconnection");
        private readonly IContentRepository _contentRepository = ServiceLocator.Current.GetInstance<IContentRepository>();
        protected ISynchronizedObjectInstanceCache _cache;
        private readonly BriveniaBlobProvider _briveniaBlobProvider = new BriveniaBlobProvider();
        private readonly LocalizationService _localizationService;
        /// <summary>
        /// These reflection caches are instance fields, so each client instance fills its own.
        /// </summary>
        private ConcurrentDictionary<string, List<PropertyInfo>> briveniaAttributes = new ConcurrentDictionary<string, List<PropertyInfo>>();
        private ConcurrentDictionary<string, BriveniaMetafieldAttribute> briveniaPropertyAttributes = new ConcurrentDictionary<string, BriveniaMetafieldAttribute>();
        private ConcurrentDictionary<string, List<PropertyInfo>> briveniaMediaFormatProperties = new ConcurrentDictionary<string, List<PropertyInfo>>();
        private ConcurrentDictionary<string, MediaFormat> briveniaMediaFormatAttributes = new ConcurrentDictionary<string, MediaFormat>();
        private DefaultBriveniaContentRepository<DigiAsset> digiRepo = new DefaultBriveniaContentRepository<DigiAsset>();

        public BriveniaClient(BriveniaServiceWrapper serviceWrapper,
                               IContentRepository contentrepo,
                               IContentTypeRepository typeRepo,
                               IContentFactory contentFactory,
                               ISynchronizedObjectInstanceCache cache,
                               IBlobFactory blobFactory,
                               IMediaUrlSegmentProvider segmentProvider,
                               LocalizationService localizationService,
                               BriveniaClientConfiguration clientConfiguration)
        {
            _wrapper = serviceWrapper;
            _contentRepo = contentrepo;
            _typeRepo = typeRepo;
            _contentFactory = contentFactory;
            _cache = cache;
            _blobFactory = blobFactory;
            _segmentProvider = segmentProvider;
            // The client starts out online, so the first ConnectionCheck does not probe.
            ConnectionStatus = true;
            _localizationService = localizationService;
            // Starting from MinValue makes the first outage get reported at once.
            ConnectionDownLastReported = DateTime.MinValue;
            _clientConfiguration = clientConfiguration;
        }

        /// <summary>
        /// This method should initialize all required services such as folders and search syncronization services.
        /// </summary>
        public void Initialize()
        {
            try
            {
                // On failure the client is marked offline and the time is stamped, so
                // ConnectionCheck retries after 30 seconds. Languages is still set so
                // CurrentLanguage can resolve.
                if (_clientConfiguration.InitConfiguration())
                {
                    Languages = _clientConfiguration.Languages;
                    InitializeFolders(BriveniaContentProvider.GetEntryPoint(), "DIGI");

                    if (BriveniaWebhookHelper.SetupConnection(this, _wrapper.AccessKey))
                    {
                        LogManager.GetLogger(GetType()).Information("Brivenia Webhooks Initialized");
                    }
                }
                else
                {
                    ConnectionStatus = false;
                    ConnectionDownLastChecked = DateTime.Now;
                    Languages = _clientConfiguration.Languages;
                }
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(GetType()).Error($"BriveniaClient::Initialize: Cannot connect to Brivenia System to initialize search services, Error: {ex.Message}");
                ConnectionStatus = false;
                ConnectionDownLastChecked = DateTime.Now;
            }
        }

        /// <summary>
        /// Initialize all Folders in all languages.
        /// </summary>
        /// <param name="entryPoint"></param>
        /// <param name="providerKey"></param>
        public void InitializeFolders(ContentReference entryPoint, string providerKey)
        {
            if (!ConnectionCheck())
            {
                return;
            }

            // The maps are replaced rather than cleared, so anyone still holding the old instances
            // keeps the previous folder set.
            Folders = new Dictionary<string, ContentFolder>();
            ParentFolders = new Dictionary<string, List<ContentFolder>>();

            // Get root folder
            ContentFolder root = _contentRepo.Get<ContentFolder>(entryPoint);

            // Initialize folders in the different languages
            foreach (EpiserverConfig config in _clientConfiguration.DAMLanguageConfigurations)
            {
                // This blocks on the request. An exception is not caught in this method and
                // propagates to the caller.
                TreeNodesResponse assetFolder = _wrapper.GetFolders(config.PortalMenu.MetafieldLabelId).Result;

                // A language whose folder request reports an error is skipped, and folders for the
                // other languages are still built.
                if (assetFolder.hasError)
                {
                    LogManager.GetLogger(GetType()).Error($"BriveniaClient::InitializeFolders: Unable to get folder from DAM, error Message: {assetFolder.errorMessage}");
                    continue;
                }

                // Only nodes without a parentId start the walk. The full list is passed so each
                // level can find its children, which means a node whose parent is absent from the
                // list is never built.
                BuildFoldersRecursively(root,
                                        assetFolder.items.Where(x => !x.parentId.HasValue).ToList(),
                                        assetFolder.items, providerKey, config.LanguageId);
            }
        }

        private void BuildFoldersRecursively(ContentFolder parent, List<TreeNode> nodes, List<TreeNode> allNodes, string providerKey, int languageid)
        {
            foreach (TreeNode node in nodes)
            {
                // DAM folders get negative IDs under the provider key. For example, node 42
                // becomes ID -42. SearchInternal relies on this sign to tell DAM folders from CMS
                // folders.
                ContentReference self = new ContentReference(node.id * -1, providerKey);
                ContentFolder folder = BuildFolder(parent, self, node.label);
                CommitFolderToMemory(folder, languageid);

                // Each level scans every node, so the cost grows with the node count squared.
                List<TreeNode> children = allNodes.Where(x => x.parentId == node.id).ToList();

                if (children.Any())
                {
                    BuildFoldersRecursively(folder, children, allNodes, providerKey, languageid);
                }
            }
        }

        public ContentRange NavigationFilteredQuery(ContentReference Parent, IEnumerable<ContentReference> Folders, List<int> AssetTypes = null, string CropName = null, string Sort = null, int Limit = -1, int Page = -1, Dictionary<string, string> OptionalFilters = null)
        {
            if (!ConnectionCheck())
            {
                // Offline gives an empty range, while a failed search below gives null.
                return new ContentRange(new List<IContent>(), new ItemRange() { Start = 0, End = 0, Total = 0 });
            }
            AssetQueryParameters query = new AssetQueryParameters
            {
                FoldersToSearch = Folders != null ? Folders.ToList() : null,
                AssetTypes = AssetTypes,
                CropName = CropName,
                Sort = Sort,
                Limit = Limit,
                Page = Page,
                OptionalFilters = OptionalFilters
            };
            var response = SearchInternal(query);
            if (response == null) { return null; }

            List<IContent> content = new List<IContent>();
            foreach (DigiAsset asset in response.Items)
            {
                ContentReference contentRef = asset.AssetId.GetReferenceFromAssetId();
                IContent briveniaContent = BuildContentFromAsset(contentRef, Parent, asset);
                content.Add(briveniaContent);
            }
            // For example, Page 3 with Limit 20 gives Start 40 and End 60. Total comes from the
            // DAM response.
            return new ContentRange(content, new ItemRange() { Start = (Page - 1) * Limit, End = Page * Limit, Total = response.Total });
        }

        /// <summary>
        /// Generates a list of Brivenia Assets from a search using the provided query string.
        /// </summary>
        /// <param name="Query">The search query.</param>
        /// <param name="Parent">The parent folder to place the assets into.</param>
        public IEnumerable<IContent> Search(string Query, ContentReference Parent = null)
        {
            return Search(new AssetQueryParameters(Query), Parent);
        }

        /// <summary>
        /// Generates a list of Brivenia Assets from a search using the provided filters.
        /// </summary>
        /// <param name="OptionalFilters">Optional filters to the search query</param>
        /// <param name="Parent">The parent folder to place the Brivenia Assets in.</param>
        public IEnumerable<IContent> SearchAdvanced(Dictionary<string, string> OptionalFilters = null, ContentReference Parent = null)
        {
            AssetQueryParameters query = new AssetQueryParameters
            {
                FoldersToSearch = null,
                AssetTypes = null,
                CropName = null,
                Sort = null,
                Limit = -1,
                Page = -1,
                OptionalFilters = OptionalFilters
            };

            return Search(query, Parent);
        }

        /// <summary>
        /// Checks if there is a connection to the brivenia API.
        /// </summary>
        public bool ConnectionCheck()
        {
            // When online this is only a flag read, with no network call.
            if (!ConnectionStatus)
            {
                // While offline, a reconnect is tried at most once every 30 seconds. A successful
                // configuration fetch re-runs initialisation and tells editors the connection is
                // back.
                if ((DateTime.Now - ConnectionDownLastChecked).TotalSeconds > 30)
                {
                    // A probe that throws is handled by MakeResilient, which stamps
                    // ConnectionDownLastChecked. That restarts the 30-second wait as well.
                    EpiserverConfig clientConfig = MakeResilient(() => _wrapper.FetchAllConfiguration(), null);
                    if (clientConfig != null)
                    {
                        // The status must be true before Initialize runs. Otherwise
                        // InitializeFolders would call ConnectionCheck while still offline and
                        // re-enter this reconnect branch.
                        ConnectionStatus = true;
                        Initialize();
                        InitializeFolders(BriveniaContentProvider.GetEntryPoint(), "DIGI");
                        NotifyEditor(Configuration.Name, BriveniaExtensions.UITranslate(_localizationService, "/brivenia/messages/notification/subject/connectionreestablished"), BriveniaExtensions.UITranslate(_localizationService, "/brivenia/messages/error/regainedconnection"));

                        return true;
                    }

                    // Reached when the probe returned null without throwing. The stamp delays the
                    // next probe by another 30 seconds.
                    ConnectionDownLastChecked = DateTime.Now;
                }

                // Editors are told about the outage at most once every 120 seconds.
                // ConnectionDownLastReported starts at DateTime.MinValue, so the first offline
                // check always reports.
                if ((DateTime.Now - ConnectionDownLastReported).TotalSeconds > 120)
                {
                    ConnectionDownLastReported = DateTime.Now;
                    NotifyEditor(Configuration.Name, BriveniaExtensions.UITranslate(_localizationService, "/brivenia/messages/notification/subject/connectiondown"), ConnectionUnavailableMessage);
                }
                return false;
            }
            return true;
        }

        /// <summary>
        /// Makes all calls over the API resilient to stop causing exceptions. If a returned exception is caught
        /// then the connection status is set to offline and we do not retry for another 30 seconds.
        /// </summary>
        /// <typeparam name="T">The type of response from the method</typeparam>
        /// <param name="Call">Give the method as lambda that we will invoke</param>
        /// <param name="DefaultValue">The value returned if the call fails</param>
        protected T MakeResilient<T>(Func<T> Call, T DefaultValue)
        {
            // The default is returned only when Call throws; a null that Call returns is passed
            // through. Every exception marks the connection down, so later calls take their
            // offline paths until a probe succeeds.
            T response = DefaultValue;
            try
            {
                response = Call.Invoke();
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(GetType()).Error(ex.Message, ex);
                ConnectionStatus = false;
                ConnectionDownLastChecked = DateTime.Now;
            }
            return response;
        }

        /// <summary>
        /// Method to make a call to the search service for Advanced search
        /// </summary>
        /// <param name="Query">The search query</param>
        /// <returns></returns>
        protected SearchResponse<DigiAsset> SearchInternal(AssetQueryParameters Query)
        {
            if (!ConnectionCheck())
            {
                return null;
            }

            // Only negative IDs are DAM folders, so CMS folders in the list are dropped. A null
            // FoldersToSearch gives an empty list, meaning no folder filter.
            List<int> sMenu = Query.FoldersToSearch?.Where(c => c.ID < 0).Select(c => c.GetFolderIdFromReference()).ToList();
            if (sMenu == null)
            {
                sMenu = new List<int>();
            }

            // A missing type filter is sent as a list holding only -1.
            IList<int> assetType = Query.AssetTypes ?? (-1).MakeIntList();
            string freetext = Query.FreeText;
            string cropname = Query.CropName;

            // Only zero is replaced. Negative values such as the -1 used elsewhere pass through
            // unchanged.
            int limit = Query.Limit;
            if (limit == 0)
            {
                limit = 10; //We don't allow zero pageSize as it will break stuff
            }

            int page = Query.Page;
            if (page == 0)
            {
                page = 1;   // If page isnt set it will often be zero which is wrong
            }

            // AssetIds is forwarded only when it is a List<int>; any other IList becomes null
            // through the "as" cast. An empty Sort falls back to Configuration.DefaultSorting.
            return MakeResilient(() => _wrapper.GetEpiserverAssets<DigiAsset>(
                    assetIds: Query.AssetIds as List<int>,
                    episerverMainSearchFolder: Configuration.RemoteConfig.MainSearchFolderId,
                    sCatalogFolderId: -1,
                    sMenu: sMenu,
                    assetType: assetType?.ToList(),
                    freetext: freetext,
                    sort: string.IsNullOrEmpty(Query.Sort) ? Configuration.DefaultSorting : Query.Sort,
                    cropname: cropname,
                    page: page,
                    limit: limit,
                    optionalFilters: Query.OptionalFilters,
                    addAdditionalFields: false,
                    languageId: CurrentLanguage.LanguageId).Result, null);
        }

        /// <summary>
        /// Method to make a call to the search service
        /// </summary>
        /// <param name="Query">The search query</param>
        /// <param name="Parent">The parent folder of the content found</param>
        /// <returns></returns>
        public IEnumerable<IContent> Search(AssetQueryParameters Query, ContentReference Parent = null)
        {
            // This is an iterator, so nothing here, including the connection check, runs until the
            // caller enumerates. It runs again on each enumeration.
            if (!ConnectionCheck())
            {
                yield break;
            }

            // A null parent places results under the provider entry point.
            Parent = Parent == null ? BriveniaContentProvider.GetEntryPoint() : Parent;

            var langId = CurrentLanguage.LanguageId;

            // Check if the query is already cached
            if (_cache.Get(Query.GetCacheKey(langId)) is List<ContentReference> cachedResult)
            {
                foreach (IContent content in GetContentAssets(cachedResult, Parent))
                {
                    yield return content;
                }
                yield break;
            }

            // No cache, lets do the search again, and cache the result afterwards
            SearchResponse<DigiAsset> response = SearchInternal(Query);
            if (response == null) { yield break; }

            // Cache the query if its not zero.
            if (Query.QueryCacheDuration != TimeSpan.Zero)
            {
                // Expiry is sliding, so each read extends the entry by QueryCacheDuration. A zero
                // duration turns off query caching.
                _cache.Insert(Query.GetCacheKey(langId), response.Items.Select(ea => ea.AssetId.GetReferenceFromAssetId()).ToList(), new CacheEvictionPolicy(Query.QueryCacheDuration, CacheTimeoutType.Sliding));
            }

            // Return the actual content from the search.
            foreach (DigiAsset asset in response.Items)
            {
                ContentReference contentRef = asset.AssetId.GetReferenceFromAssetId();
                IContent briveniaContent = BuildContentFromAsset(contentRef, Parent, asset, langId);
                yield return briveniaContent;
            }
        }

        /// <summary>
        /// Method to retrieve a list of items that have been updated or created in the API.
        /// </summary>
        /// <param name="startDate">The start date of the changes</param>
        /// <param name="endDate">The end date of the changes</param>
        /// <param name="folderId">The folder to retrieve changes of</param>
        /// <returns></returns>
        public IEnumerable<ContentReference> GetListItemChanges(DateTime startDate, DateTime endDate, int folderId = 0)
        {
            if (!ConnectionCheck())
            {
                yield break;
            }

            SearchResponse<DigiAsset> response =
            MakeResilient(() => _wrapper.GetEpiserverAssetChanges<DigiAsset>(startDate, endDate).Result, null);

            if (response == null) { yield break; }

            // Null or empty Items yields nothing.
            if (response.Items != null && response.Items.Any())
            {
                foreach (DigiAsset asset in response.Items)
                {
                    ContentReference contentRef = asset.AssetId.GetReferenceFromAssetId();
                    yield return contentRef;
                }
            }
        }

        /// <summary>
        /// Method to retrieve assetids of all items from API.
        /// </summary>
        /// <returns>List of assetids</returns>
        public List<DigiAsset> GetAllAssetIds()
        {
            if (!ConnectionCheck())
            {
                return null;
            }

            var response = MakeResilient(() => _wrapper.GetAllEpiserverAssets<DigiAsset>(Configuration.RemoteConfig.MainSearchFolderId).Result, null);
            // Null covers offline, a failed call and an empty result alike.
            if (response == null || response.Items == null || response.Items.Count == 0) { return null; }

            return response.Items.ToList();
        }

        /// <summary>
        /// Returns a list of NavigationItems, providing information about where to find assets, images and videos for the tree navigation.
        /// </summary>
        /// <param name="parent">The content reference of the folder</param>
        /// <returns></returns>
        public IList<GetChildrenReferenceResult> GetChildrenReferences(ContentReference parent)
        {
            if (!ConnectionCheck())
            {
                return null;
            }

            int sMenu = -1;
            var langId = CurrentLanguage.LanguageId;

            // An empty reference means the root, so sMenu stays -1.
            if (parent != ContentReference.EmptyReference)
            {
                sMenu = parent.GetFolderIdFromReference();
            }

            // If the children is in cache, get them from there
            object cachedChildren = _cache.Get(parent.ToCacheKey(langId, "children"));
            // An empty cached list counts as a miss and is fetched again.
            if (cachedChildren != null && (cachedChildren as List<GetChildrenReferenceResult>).Count > 0)
                return cachedChildren as List<GetChildrenReferenceResult>;

            if (!ConnectionCheck())
            {
                return null;
            }

            // If the children are not in cache, get them and put them in the cache.
            return GetChildrenReferencesOfFolder(parent, sMenu, langId);
        }

        /// <summary>
        /// Gets a single Brivenia Asset from Brivenia API based on the ID and converts it to an IBriveniaContent type.
        /// </summary>
        /// <param name="contentLink">The ID of the asset you wish to retrieve.  This is the ID Brivenia uses, not the Episerver ID.</param>
        /// <param name="Parent">The parent ID where we should place the content after finding it.</param>
        public IContent GetContentAsset(ContentReference contentLink, ContentReference Parent = null, int languageId = 0)
        {
            // Lookup order is memory cache, then the database copy, then the API.
            Parent = Parent == null ? BriveniaContentProvider.GetEntryPoint() : Parent;

            // If the asset is in cache, give it from there
            if (_cache.Get<IContent>(contentLink.ToCacheKey(languageId)) is { } cachedContent)
            {
                return cachedContent;
            }

            if (languageId == 0)
            {
                languageId = CurrentLanguage.LanguageId;
            }

            // Item type 0 is the only type this client writes or reads.
            BriveniaContent<DigiAsset> fromDb = digiRepo.GetBriveniaContentByBaseIdAndType(contentLink.ID, 0, languageId);
            if (fromDb != null)
            {
                return BuildContentFromAsset(contentLink, Parent, fromDb.Data, languageId);
            }

            // Getting asset from API
            DigiAsset digiAsset = GetAssetFromId(contentLink.GetAssetIdFromReference(), languageId);
            // Null here means either the asset is missing or the API call failed; GetAssetFromId
            // logs only the failure case.
            if (digiAsset == null)
            {
                LogManager.GetLogger(GetType()).Error($"BriveniaClient::GetContentAsset: Asset with ID: {contentLink.ID} was requested in DAM, but was not found");
                return null;
            }
            // The API result is stored in the database so later requests skip the API.
            // BuildContentFromAsset then puts it in the memory cache too.
            digiRepo.AddBriveniaContent(new BriveniaContent<DigiAsset>()
            {
                BaseId = digiAsset.AssetId,
                Data = digiAsset,
                ItemId = digiAsset.ItemId,
                ItemTypeId = 0,
                LastPublished = digiAsset.LastPublished,
                LanguageId = languageId
            });
            return BuildContentFromAsset(contentLink, Parent, digiAsset, languageId);
        }

        public IEnumerable<IContent> GetContentAssets(IList<ContentReference> Ids, ContentReference Parent, int languageId = 0)
        {
            IList<IContent> foundInCache = new List<IContent>();
            if (languageId == 0)
            {
                languageId = CurrentLanguage.LanguageId;
            }

            // Cached items are yielded first, so output order is cache hits then API order, not
            // the order of Ids. When offline, only the cached items come back.
            foreach (ContentReference id in Ids)
            {
                if (_cache.Get<IContent>(id.ToCacheKey(languageId)) is { } item)
                {
                    foundInCache.Add(item);
                    yield return item;
                }
            }

            if (!ConnectionCheck())
            {
                yield break;
            }

            // Cached items are excluded by their ContentLink, which BuildMajorContent sets to the
            // requested reference. The rest are fetched in one request sized to their count.
            List<int> queryIds = Ids.Except(foundInCache.Select(f => f.ContentLink)).Select(cr => cr.GetAssetIdFromReference()).ToList();
            if (queryIds.Count > 0)
            {
                SearchResponse<DigiAsset> response =
                MakeResilient(() => _wrapper.GetEpiserverAssets<DigiAsset>(
                    assetIds: queryIds,
                    episerverMainSearchFolder: -1,
                    sCatalogFolderId: -1,
                    sMenu: null,
                    assetType: null,
                    freetext: null,
                    sort: null,
                    cropname: null,
                    page: -1,
                    limit: queryIds.Count,
                    optionalFilters: null,
                    addAdditionalFields: true,
                    languageId: languageId).Result, null);

                if (response == null) { yield break; };
                foreach (IContent itm in response.Items.Select(itm => BuildContentFromAsset(itm.AssetId.GetReferenceFromAssetId(), Parent, itm, languageId)))
                {
                    yield return itm;
                }
            }
        }

        public void AddContentToDb(List<int> assetIds)
        {
            // No connection check happens here. A failed call is absorbed by MakeResilient and
            // nothing is written. Rows are stored under the current language only.
            SearchResponse<DigiAsset> response =
                MakeResilient(() => _wrapper.GetEpiserverAssets<DigiAsset>(
                    assetIds: assetIds,
                    episerverMainSearchFolder: -1,
                    sCatalogFolderId: -1,
                    sMenu: null,
                    assetType: null,
                    freetext: null,
                    sort: null,
                    cropname: null,
                    page: -1,
                    limit: assetIds.Count,
                    optionalFilters: null,
                    addAdditionalFields: true,
                    languageId: CurrentLanguage.LanguageId).Result, null);

            if (response == null) { return; };
            foreach (DigiAsset asset in response.Items)
            {
                digiRepo.AddBriveniaContent(new BriveniaContent<DigiAsset>()
                {
                    BaseId = asset.AssetId,
                    Data = asset,
                    ItemId = asset.ItemId,
                    ItemTypeId = 0,
                    LastPublished = asset.LastPublished,
                    LanguageId = CurrentLanguage.LanguageId
                });
            }
        }

        /// <summary>
        /// This method creates a fake asset used by the EditorDescriptor when secondary editing crops
        /// </summary>
        /// <param name="contentLink">The Content Reference ID of the asset that we are building</param>
        /// <param name="entryPoint">The parent folder of the asset</param>
        public IContent CreateFakeAsset(ContentReference contentLink, ContentReference entryPoint)
        {
            // The fake asset uses the type mapped for images and gets its GUID from the ID, like
            // real assets.
            ContentType typ = _typeRepo.Load(GetTypeFromAssetType(GlobalConstants.AssetTypes.Image));
            IBriveniaContent fc = _contentFactory.CreateContent(typ, new BuildingContext(typ)
            {
                Parent = _contentRepo.Get<ContentFolder>(entryPoint)
            }) as IBriveniaContent;

            fc.Name = "Fake asset item";
            fc.Status = VersionStatus.PreviouslyPublished;
            fc.IsPendingPublish = false;
            // StartPublish and Changed are set a day back so the item counts as already published.
            fc.StartPublish = DateTime.Now.AddDays(-1);
            fc.ContentLink = contentLink;
            fc.ContentGuid = contentLink.ID.GuidFromId();
            fc.Changed = DateTime.Now.AddDays(-1);
            fc.CreatedBy = "System";
            fc.Description = "Fake asset item";
            fc.Created = DateTime.Now;
            fc.AssetType = GlobalConstants.AssetTypes.Image;
            fc.Folders = new ContentReference[] { entryPoint };
            fc.RouteSegment = "fakeasset";

            // Marked read-only before it is handed out.
            fc.MakeReadOnly();

            return fc;
        }

        /// <summary>
        /// Gets all sibling assets of a given asset.  Sometimes known as "Related Assets".  This will return all cropped versions of a given asset.
        /// </summary>
        /// <param name="Asset">The ContentReference of the asset we are looking to get siblings of.</param>
        /// <param name="language">DEPRECATED - LanguageID of the asset</param>
        public IEnumerable<IBriveniaImage> GetSiblings(ContentReference Asset, CultureInfo language = null)
        {
            if (!ConnectionCheck())
            {
                return new List<IBriveniaImage>();
            }

            // The DAM returns sibling asset IDs, which are resolved lazily. Cast<IBriveniaImage>
            // fails during enumeration if a sibling's mapped type is not an image.
            IEnumerable<int> response = MakeResilient(() => _wrapper.GetSiblings(_clientConfiguration.RemoteConfig.MainSearchFolderId, Asset.GetAssetIdFromReference()).Result, null);

            if (response == null)
            {
                return new List<IBriveniaImage>();
            }

            return GetContentAssets(response.Select(assetid => assetid.GetReferenceFromAssetId()).ToList(), BriveniaContentProvider.GetEntryPoint()).Cast<IBriveniaImage>();
        }

        /// <summary>
        /// Retrieves the major and minor version of the digi system connected to a BriveniaClient instance.
        /// </summary>
        public BriveniaSystemVersion GetBriveniaSystemVersion()
        {
            if (!ConnectionCheck())
            {
                return null;
            }

            return MakeResilient(() => _wrapper.GetBriveniaSystemVersion().Result, null);
        }

        /// <summary>
        /// Creates a crop of a given asset based on a provided crop area and a destination asset ID.
        /// </summary>
        /// <param name="crop">The Crop data object containing the coordinates, width, and height.</param>
        /// <param name="asset">The IDigitizuiteImage object for the asset that you wish to crop.</param>
        public bool CreateCrop(Crop crop, IBriveniaImage asset)
        {
            if (!ConnectionCheck())
            {
                return false;
            }

            // When the target is the source asset itself the name is kept; otherwise the crop name
            // is appended. For example, "beach" with crop "wide" gives "beach-wide".
            var cropName = asset.ContentLink.GetAssetIdFromReference() == crop.TargetAssetId ? asset.Name : asset.Name + "-" + crop.CropName;

            // Width and height come from the corners. For example, X1 10 and X2 110 give a width
            // of 100.
            ResponseCrop response = MakeResilient(() => _wrapper.CreateCrop(crop.SourceWidth,
                                                 crop.SourceHeight,
                                                 crop.X1,
                                                 crop.Y1,
                                                 (crop.X2 - crop.X1),
                                                 (crop.Y2 - crop.Y1),
                                                 asset.ContentLink.GetAssetIdFromReference(),
                                                 crop.TargetAssetId).Result, null);

            if (response == null || !response.Success)
            {
                NotifyEditor(BriveniaExtensions.UITranslate(_localizationService, "/brivenia/messages/notification/type/brivenianotification"), BriveniaExtensions.UITranslate(_localizationService, "/brivenia/messages/notification/subject/cropping"), string.Format(BriveniaExtensions.UITranslate(_localizationService, "/brivenia/messages/notification/content/crop"), asset.ContentLink.ID));
                LogManager.GetLogger(GetType()).Error($"BriveniaClient::CreateCrop: Unable to crop AssetID {asset.ContentLink.ID}");
                return false;
            }

            // Metadata is written only when the API reports a positive item ID for the result.
            if (response.ItemId > 0)
            {
                List<MetadataUpdate> requests = new List<MetadataUpdate>();

                // Metafields are looked up for the current language. A missing field skips only
                // that update.
                MetaFieldResponse cropNamefield = Configuration.RemoteConfig.MetaFieldItems.FirstOrDefault(m => m.MetafieldId == Configuration.RemoteConfig.CropNameMetafieldId && m.LanguageId == CurrentLanguage.LanguageId);
                if (cropNamefield != default)
                {
                    StringMetadataUpdate cropNameUpdate = new StringMetadataUpdate() { Value = crop.CropName };
                    cropNameUpdate.TargetItemIds.Add(response.ItemId);
                    cropNameUpdate.MetaFieldLabelId = cropNamefield.LabelId;
                    requests.Add(cropNameUpdate);
                }

                MetaFieldResponse titlefield = Configuration.RemoteConfig.MetaFieldItems.FirstOrDefault(m => m.Guid == GlobalConstants.TITLE_METAFIELD_GUID && m.LanguageId == CurrentLanguage.LanguageId);
                if (titlefield != default)
                {
                    StringMetadataUpdate titleUpdate = new StringMetadataUpdate() { Value = cropName };
                    titleUpdate.TargetItemIds.Add(response.ItemId);
                    titleUpdate.MetaFieldLabelId = titlefield.LabelId;
                    requests.Add(titleUpdate);
                }

                if (requests.Any())
                {
                    // This blocks on the update. Its exceptions are not caught by MakeResilient
                    // and reach the caller.
                    _wrapper.UpdateMetadata(requests).Wait();
                }
            }

            return response.Success;
        }

        /// <summary>
        /// Generate a folder breadcrumb style list of text
        /// </summary>
        /// <param name="folderReferences">The Folders of the content we are building breadcrumbs for</param>
        public IEnumerable<string> GetFolderBreadcrumbs(IList<ContentReference> folderReferences)
        {
            int languageId = CurrentLanguage.LanguageId;
            string cacheKey = "";
            foreach (ContentReference folderReference in folderReferences)
            {
                cacheKey = folderReference.ToCacheKey(languageId);
                // Requires Folders to be built. Folders not loaded for this language are skipped.
                if (!Folders.ContainsKey(cacheKey))
                {
                    continue; //The user does not have access to this folder :)
                }

                ContentFolder folder = Folders[cacheKey];
                var name = folder.Name;
                // The walk climbs through DIGI parents and ends at the first parent from another
                // provider. For example, A > B > C gives "A/B/C". Every parent must be in Folders
                // for the same language.
                while (folder.ParentLink.ProviderName == "DIGI")
                {
                    folder = Folders[folder.ParentLink.ToCacheKey(languageId)];
                    name = folder.Name + "/" + name;
                }

                yield return name;
            }
        }

        /// <summary>
        /// Method to save a given asset to the Brivenia API.  This will update the MetaData on the system, but not affect the actual media file uploaded to the system.
        /// </summary>
        /// <param name="content">The Brivenia AssetMetaData.</param>
        /// <returns>A boolean indicating whether the save operation was successful or not in all systems.</returns>
        public bool SaveAsset(IBriveniaContent content)
        {
            if (!ConnectionCheck())
            {
                return false;
            }

            // Non-DIGI folders are removed from the content and editors are told.
            if (content.Folders.Any(x => x.ProviderName != "DIGI"))
            {
                NotifyEditor(BriveniaExtensions.UITranslate(_localizationService, "/brivenia/messages/notification/type/brivenianotification"), string.Format(BriveniaExtensions.UITranslate(_localizationService, "/brivenia/messages/notification/subject/folders"), "DIGI"));
                content.Folders = content.Folders.Where(x => x.ProviderName == "DIGI").ToList();
            }

            List<MetadataUpdate> writes = new List<MetadataUpdate>();
            foreach (KeyValuePair<string, PropertyInfo> property in content.MatchingPropertyWithDAM())
            {
                object value = property.Value.GetValue(content);
                // Null values and empty CategoryLists are skipped, so a cleared field is not
                // written back to the DAM.
                if (value == null || value is CategoryList && ((CategoryList)value).IsEmpty)
                    continue;

                // property.Key must be a GUID string, or Guid.Parse throws.
                MetaFieldResponse metafield = Configuration.RemoteConfig.MetaFieldItems.FirstOrDefault(m => m.Guid == Guid.Parse(property.Key) && m.LanguageId == CurrentLanguage.LanguageId);
                if (metafield == default)
                    continue;

                MetadataUpdate o = value.GetMetadataValueByTypeId(metafield.Type);
                o.TargetItemIds.Add(content.ItemId);
                o.MetaFieldLabelId = metafield.LabelId;
                writes.Add(o);
            }

            // Returns true only when at least one field was sent, so false also means nothing
            // matched. The update blocks, and its exceptions reach the caller.
            if (writes.Any())
            {
                _wrapper.UpdateMetadata(writes).Wait();
                return true;
            }

            return false;
        }

        public void AddAssetToFolder(ContentReference asset, ContentReference folder, bool isNewUploadedAsset = false, int? languageId = null)
        {
            // Nothing happens when offline, when no portal menu is configured, or when the target
            // is the entry point itself.
            if (!ConnectionCheck() || _clientConfiguration.RemoteConfig?.PortalMenu == null
                || BriveniaContentProvider.GetEntryPoint().ID == folder.ID)
                return;

            //DIG-24081: If this is a new asset uploaded in Desk the languageId of the EPi editor is always the DefaultLanguageId in config (that is what the LockedLanguageID attribute produces)
            //but in Episerver the current language should already be correct (it is either the Desk langauge or the one the user has selected in Episesrvers language selector.
            if (isNewUploadedAsset)
            {

                //This means that languages folders might be wrong .. we need the correct metafield for this language
                var portalFolderMetadataLabelId = languageId.HasValue ? _clientConfiguration.DAMLanguageConfigurations.Find(lc => lc.LanguageId == languageId)
                                                                        .PortalMenu.MetafieldLabelId : _clientConfiguration.RemoteConfig.PortalMenu.MetafieldLabelId;
                // For a new upload the folder list is replaced by this single folder, using the
                // portal-menu label of languageId when one is given.
                _wrapper.UpdateAssetFolders(asset.ID, portalFolderMetadataLabelId, new List<int> { folder.GetFolderIdFromReference() }).Wait();
                return;
            }

            // For an existing asset the current folders come from the CMS. The new folder is
            // appended and the whole list is sent; a folder already present causes no call.
            List<int> parentFolders =
            _contentRepo.Get<IBriveniaContent>(asset).Folders.Select(f => f.GetFolderIdFromReference()).ToList();
            int affectingFolderId = folder.GetFolderIdFromReference();

            if (parentFolders.Contains(affectingFolderId))
                return;

            parentFolders.Add(affectingFolderId);
            _wrapper.UpdateAssetFolders(asset.ID, _clientConfiguration.RemoteConfig.PortalMenu.MetafieldLabelId, parentFolders).Wait();
        }

        public void RemoveAsset(ContentReference assetReference, bool bothParent = true)
        {
            // DeleteBlobs finds the blobs by loading the asset through the content repository. It
            // therefore runs before the database row and cached copies are removed.
            DeleteBlobs(assetReference.ID);

            DeleteDatabaseEntry(assetReference.ID, 0);

            RemoveCachedContent(assetReference, bothParent);
        }

        public void DeleteDatabaseEntry(int baseId, int itemTypeId = 0)
        {
            digiRepo.DeleteBriveniaContent(baseId, itemTypeId);
        }

        public void TruncateDatabase()
        {
            digiRepo.Truncate();
        }

        /// <summary>
        /// Deletes all blob files of a brivenia asset.
        /// </summary>
        /// <param name="assetId">The Asset Id of the asset we are deleting the blob files for.</param>
        /// <returns>If the deletion was successful or not.</returns>
        public bool DeleteBlobs(int assetId)
        {
            // Returns false when the asset cannot be loaded, and true even when it has no blob
            // properties.
            if (!_contentRepository.TryGet(assetId.GetReferenceFromAssetId(), out IBriveniaContent cont))
            {
                // The asset wasn't found
                return false;
            }

            // Only public, readable and writable properties typed exactly as Blob are deleted.
            var blobProperties = cont.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                .Where(prop => prop.PropertyType == typeof(Blob) &&
                prop.CanWrite &&
                prop.CanRead
                ).ToList();

            foreach (PropertyInfo blobProperty in blobProperties)
            {
                if (blobProperty.GetValue(cont) is Blob blob && blob.ID != null)
                {
                    _briveniaBlobProvider.Delete(blob.ID);
                }
            }
            return true;
        }

        /// <summary>
        /// Method to remove an asset from the synchronized cache system for each language.
        /// </summary>
        /// <param name="contentReference"></param>
        /// <param name="bothParent"></param>
        public void RemoveCachedContent(ContentReference contentReference, bool bothParent = true)
        {
            string cacheKey = "";
            // Nothing is removed while Languages is unset.
            if (Languages == null)
            {
                return;
            }

            foreach (Language lang in Languages)
            {
                cacheKey = contentReference.ToCacheKey(lang.LanguageId);
                // The content is read before removal so its item ID and parent can clear the
                // dependent keys.
                IBriveniaContent content = _cache.Get<IBriveniaContent>(cacheKey);
                _cache.Remove(cacheKey);
                // The siblings key has no language part.
                string siblingsKey = contentReference.ID.ToString() + "|Siblings";
                _cache.Remove(siblingsKey);
                if (content != null)
                {
                    _cache.Remove(GetMetaSubGroupCacheKey(content.ItemId, lang.LanguageId));
                    if (bothParent && content.ParentLink != null)
                    {
                        _cache.Remove(content.ParentLink.ToCacheKey(lang.LanguageId));
                    }
                }
            }
            // The URL cache entry is removed once for all languages.
            ServiceLocator.Current.GetInstance<IContentUrlCache>().Remove(contentReference);
        }

        /// <summary>
        /// Simple cached method to retrieve the briveniaAttribute MediaFormat-Properties for a fields from a field of an IBriveniaContent type
        /// </summary>
        /// <param name="fc">IBriveniaContent Type</param>
        public IEnumerable<PropertyInfo> GetBriveniaMediaFormatAttributesForType(IBriveniaContent fc)
        {
            // Check if we already have the properites in cache
            if (briveniaMediaFormatProperties.TryGetValue(fc.GetType().Name, out List<PropertyInfo> cachedProperties))
            {
                // Found properties, return them instead of refetching
                return cachedProperties;
            }

            // Not found, fetch them
            cachedProperties = fc.GetType().GetPropertiesWithBriveniaAttribute<BriveniaMediaFormatAttribute>().ToList();

            // Add to cache
            briveniaMediaFormatProperties.TryAdd(fc.GetType().Name, cachedProperties);

            return cachedProperties;
        }

        public void NotifyAdminIfAssetHasBeenDeletedFromDAM(int assetId)
        {
            // Check for asset in the API
            if (GetAssetFromId(assetId, 0) != null || !ConnectionStatus)
            {
                // The asset is still found in the system (or the system can't be reached), don't notify admin
                return;
            }

            // Check the usage of the asset
            IContent fc = GetContentAsset(assetId.GetReferenceFromAssetId(), null, CurrentLanguage.LanguageId);
            string usedOn = string.Empty;
            List<IContent> items = null;
            if (fc != null)
            {
                // Owners linking to the asset more than once are counted once. Editors are told
                // only when at least one owner exists.
                items = ServiceLocator.Current.GetInstance<IContentSoftLinkRepository>().Load(fc.ContentLink, true)
                    .Select(sl => _contentRepository.Get<IContent>(sl.OwnerContentLink)).Distinct().ToList(); //Get all pages that are connected to this image.
                usedOn = GetUsedOnUrlsBlock(items);
                if (items != null && items.Count > 0)
                {
                    NotifyEditor(BriveniaExtensions.UITranslate(_localizationService, "/brivenia/messages/notification/type/brivenianotification"), BriveniaExtensions.UITranslate(_localizationService, "/brivenia/messages/notification/subject/deletedasset"), string.Format(BriveniaExtensions.UITranslate(_localizationService, "/brivenia/messages/notification/content/deletedasset"), assetId, usedOn));
                }
            }
        }

        /// <summary>
        /// Store a folder in memory for future reference
        /// </summary>
        /// <param name="cf"></param>
        private void CommitFolderToMemory(ContentFolder cf, int languageId)
        {
            // Made read-only before storing, since the same instance is handed to every reader.
            cf.MakeReadOnly();

            // The first folder stored under a key wins, and later duplicates are ignored.
            if (!Folders.ContainsKey(cf.ContentLink.ToCacheKey(languageId)))
            {
                Folders.Add(cf.ContentLink.ToCacheKey(languageId), cf);
            }

            // ParentFolders maps a parent key to its direct children. Top-level folders sit under
            // the entry point's key.
            var cacheKey = cf.ParentLink.ToCacheKey(languageId);
            if (!ParentFolders.ContainsKey(cacheKey))
            {
                ParentFolders.Add(cacheKey, new List<ContentFolder>(new[] { cf }));
            }
            else
            {
                if (!ParentFolders[cacheKey].Contains(cf))
                {
                    ParentFolders[cacheKey].Add(cf);
                }
            }
        }

        /// <summary>
        /// Method to build a folder of type ContentFolder.
        /// </summary>
        /// <param name="Parent"></param>
        /// <param name="Self"></param>
        /// <param name="Name"></param>
        /// <returns></returns>
        protected ContentFolder BuildFolder(IContent Parent, ContentReference Self, String Name)
        {
            ContentType typ = _typeRepo.Load(typeof(ContentFolder));
            ContentFolder fc = _contentFactory.CreateContent(typ, new BuildingContext(typ)
            {
                Parent = Parent,
            }) as ContentFolder;

            fc.Name = Name;
            fc.ContentLink = Self;
            fc.ContentGuid = Self.ID.GuidFromId();

            fc.Changed = DateTime.Now;

            IContentSecurityDescriptor desc = fc.GetContentSecurityDescriptor();
            // Entries granting Edit or Delete are swapped for a level without either of them, and
            // read-only users also lose Create. Other entries are kept unchanged.
            AccessLevel readOnly = Configuration.IsReadOnlyUser ? AccessLevel.Read | AccessLevel.Publish : AccessLevel.Read | AccessLevel.Create | AccessLevel.Publish;
            foreach (AccessControlEntry entry in desc.Entries.ToList())
            {
                if (entry.Access.HasFlag(AccessLevel.Edit) || entry.Access.HasFlag(AccessLevel.Delete))
                {
                    desc.RemoveEntry(entry);
                    desc.AddEntry(new AccessControlEntry(entry.Name, readOnly, entry.EntityType));
                }
            }
            return fc;
        }

        /// <summary>
        /// Gets the language set in the LocalLanguage Variable.
        /// </summary>
        private Language GetBriveniaLanguage()
        {
            // Falls back to a language built from the defaults when Languages is null or no short
            // name matches.
            return Languages?.FirstOrDefault(x => x.LanguageShort == LanguageHelper.GetLanguageShortName(this)) ?? new Language
            {
                Name = Configuration.DefaultLanguageName,
                LanguageId = Configuration.DefaultLanguageId,
                LanguageShort = Configuration.DefaultLanguageName,
                LanguageLcid = Configuration.DefaultLanguageId
            };
        }

        private string GetMetaSubGroupCacheKey(int itemId, int languageId = 0)
        {
            // Zero means the current language.
            languageId = languageId == 0 ? CurrentLanguage.LanguageId : languageId;
            return $"brivenia_metadata_listgroupsmetafields_{itemId}_{languageId}";
        }

        /// <summary>
        /// Simple cached method to retrieve the briveniaAttributes for a fields from a field of an IBriveniaContent type
        /// </summary>
        /// <param name="fc">IBriveniaContent Type</param>
        private IEnumerable<PropertyInfo> GetBriveniaAttributesForType(IBriveniaContent fc)
        {
            // Check if we already have the properites in cache
            if (briveniaAttributes.TryGetValue(fc.GetType().Name, out List<PropertyInfo> cachedProperties))
            {
                // Found properties, return them instead of refetching
                return cachedProperties;
            }

            // Not found, fetch them
            cachedProperties = fc.GetType().GetPropertiesWithBriveniaAttribute<BriveniaMetafieldAttribute>().ToList();

            // Add to cache
            briveniaAttributes.TryAdd(fc.GetType().Name, cachedProperties);

            return cachedProperties;
        }

        protected DigiAsset GetAssetFromId(int id, int languageId)
        {
            // Exactly one asset is requested, with page 1 and limit 1. A null RemoteConfig sends
            // main search folder 0.
            SearchResponse<DigiAsset> wrapperResponse =
                MakeResilient(() => _wrapper.GetEpiserverAssets<DigiAsset>(assetIds: new[] { id }.ToList(), episerverMainSearchFolder: _clientConfiguration.RemoteConfig?.MainSearchFolderId ?? 0, sCatalogFolderId: -1, sMenu: null, assetType: null, freetext: null, sort: null, cropname: null, page: 1, limit: 1, optionalFilters: null, addAdditionalFields: true, languageId: languageId).Result, null);
            if (wrapperResponse == null)
            {
                LogManager.GetLogger(GetType()).Error($"BriveniaClient::GetAssetFromId: Unable to load episerver asset {id}");
                return null;
            }
            // Null when the asset is not found; only a failed call is logged.
            return wrapperResponse.Items.FirstOrDefault();
        }

        /// <summary>
        /// Adds a IBriveniaContent to the Episerver cache
        /// </summary>
        /// <param name="contentReference">The key for the cache</param>
        /// <param name="value">The value to add to the cache</param>
        /// <param name="languageId">The language of the cached content</param>
        private void AddContentToCache(ContentReference contentReference, object value, int languageId = 0)
        {
            languageId = languageId == 0 ? CurrentLanguage.LanguageId : languageId;
            // Expiry is sliding, so each read extends the entry by DigiCacheTimeSpanOut.
            _cache.Insert(contentReference.ToCacheKey(languageId), value, new CacheEvictionPolicy(Configuration.DigiCacheTimeSpanOut, CacheTimeoutType.Sliding));
        }

        /// <summary>
        /// Method to build a list of GetChildenReferenceResult for a given folder of Brivenia Assets.
        /// </summary>
        /// <param name="parent">The ContentReference for the value we are trying to build children of</param>
        /// <param name="sMenu">The faked id of the folder we want to build, not the EpiId, but the Brivenia ID</param>
        /// <param name="languageId">The language of the CMS content.  Used to select the right assets out of the system</param>
        private List<GetChildrenReferenceResult> GetChildrenReferencesOfFolder(ContentReference parent, int sMenu, int languageId)
        {
            var cacheKey = parent.ToCacheKey(languageId, "children");

            // Empty lists are neither hits nor stored, so an empty folder queries the DAM on every
            // call.
            if (_cache.Get(cacheKey) is List<GetChildrenReferenceResult> cached && cached.Any())
            {
                return cached;
            }

            // Returns a list of assetIds and asset types, converted to references
            List<GetChildrenReferenceResult> response =
            MakeResilient(() => _wrapper.GetAssetsIDsAndTypes(_clientConfiguration.RemoteConfig.MainSearchFolderId, sMenu).Result.Select(a =>
                    new GetChildrenReferenceResult
                    {
                        ContentLink = a.AssetId.GetReferenceFromAssetId(),
                        IsLeafNode = true,
                        ModelType = GetTypeFromAssetType(a.AssetType)
                    }).ToList(), null);

            // A failed call gives an empty list here, while GetChildrenReferences returns null
            // when offline.
            if (response == null)
            {
                return new List<GetChildrenReferenceResult>();
            }

            if (response.Count > 0) //Populate the cache
            {
                _cache.Insert(cacheKey, response, new CacheEvictionPolicy(Configuration.DigiCacheTimeSpanOut, CacheTimeoutType.Sliding));
            }
            return response;
        }

        /// <summary>
        /// Method to download the preview of a given asset if the asset is a video or image.
        /// </summary>
        private void DownloadAssetContent(ContentReference contentReference, ContentReference parentContentRef)
        {
            var content = GetContentAsset(contentReference, parentContentRef);
            if (content is IBriveniaVideo)
            {
                // Initiate the download of the preview, called this way to do nothing with the result.
                (content as IBriveniaVideo).Preview.OpenRead()?.Dispose();
            }
            else if (content is IBriveniaImage)
            {
                (content as IBriveniaImage).Thumbnail.OpenRead()?.Dispose();
            }
        }

        /// <summary>
        /// This method generates an email report of the urls that are using this asset.
        /// </summary>
        /// <param name="contents">A list of all content that is using the asset being deleted.</param>
        /// <returns>A string value of the email body to be sent to the admins</returns>
        private string GetUsedOnUrlsBlock(IEnumerable<IContent> contents)
        {
            // The header text comes first, then one formatted line per page with its edit URL and
            // name.
            var sb = new StringBuilder(BriveniaExtensions.UITranslate(_localizationService, "/brivenia/messages/notification/subject/deletedassetaffectedpages"));
            foreach (IContent content in contents)
            {
                sb.Append(string.Format(BriveniaExtensions.UITranslate(_localizationService, "/brivenia/messages/notification/content/deletedassetaffectedpages"), PageEditing.GetEditUrl(content.ContentLink), content.Name));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Build a content object from a Brivenia asset.
        /// </summary>
        /// <param name="contentLink">The ID of the content object we want to build</param>
        /// <param name="asset">The Brivenia Asset of the content object</param>
        /// <param name="Parent">The CMS parent folder</param>
        /// <param name="languageId">The BriveNia language</param>
        protected IContent BuildContentFromAsset(ContentReference contentLink, ContentReference Parent, DigiAsset asset, int languageId = 0)
        {
            // Asset types without a mapping become BriveniaFile.
            ContentType typ = _typeRepo.Load(GetTypeFromAssetType(asset.AssetType));
            IBriveniaContent fc = _contentFactory.CreateContent(typ, new BuildingContext(typ)
            {
                Parent = _contentRepo.Get<ContentFolder>(Parent),
                LanguageSelector = GetLanguageSelectorFromLanguageId(languageId)
            }) as IBriveniaContent;

            // The order matters. Major content sets the links and IDs, and meta content then sets
            // the attribute-mapped properties. The document step fills only blobs the image step
            // left null. The ACL step comes last because it may make the object read-only. Caching
            // comes after all of these, so the cache holds the finished object.
            BuildMajorContent(contentLink, asset, fc, languageId);

            BuildMetaContent(asset, fc);

            BuildImageContent(asset, fc);

            BuildBinaryContent(asset, fc);

            BuildDocumentContent(asset, fc);

            BuildAccessControlList(asset, fc);

            AddContentToCache(contentLink, fc, languageId);
            return fc;
        }

        private void BuildDocumentContent(DigiAsset asset, IBriveniaContent fc)
        {
            if (fc is IBriveniaDocument)
            {
                if (fc.Thumbnail == null)
                {
                    // Documents without a thumbnail or preview get a URL built from the asset type
                    // and extension, with the fixed arguments "-1" and "0".
                    var url = BriveniaUrlHelper.GenerateAssetUrl(this, "-1", asset.AssetType.ToString(), "0", asset.GetExtension());
                    fc.Thumbnail = _blobFactory.GetBlob(BriveniaBlobProvider.GenerateBlobId(url, true, false));
                }

                if (fc.Preview == null)
                {
                    var url = BriveniaUrlHelper.GenerateAssetUrl(this, "-1", asset.AssetType.ToString(), "0", asset.GetExtension());
                    fc.Preview = _blobFactory.GetBlob(BriveniaBlobProvider.GenerateBlobId(url, true, false));
                }
            }
        }

        /// <summary>
        /// Build the Binary Content properties from the Brivenia Asset into the Episerver IBriveniaContent.
        /// </summary>
        /// <param name="asset">The ID of the content object we want to build</param>
        /// <param name="fc">The CMS content object</param>
        private void BuildBinaryContent(DigiAsset asset, IBriveniaContent fc)
        {
            if (!string.IsNullOrEmpty(asset.DownloadSource))
            {
                // BinaryData and Source share the download URL and differ only in the last flag
                // passed to GenerateBlobId.
                fc.BinaryData = _blobFactory.GetBlob(BriveniaBlobProvider.GenerateBlobId(asset.DownloadSource, true, false));
                fc.Source = _blobFactory.GetBlob(BriveniaBlobProvider.GenerateBlobId(asset.DownloadSource, true, true));
            }
        }

        /// <summary>
        /// Build the Image specific Content properties from the Brivenia Asset into the Episerver IBriveniaContent.
        /// </summary>
        /// <param name="asset">The Brivenia asset</param>
        /// <param name="fc">The Episerver content object of the asset</param>
        private void BuildImageContent(DigiAsset asset, IBriveniaContent fc)
        {
            if (fc is IBriveniaImage)
            {
                (fc as IBriveniaImage).CropName = asset.CropName;
                (fc as IBriveniaImage).ParentImage = asset.ParentAssetId == 0 ? ContentReference.EmptyReference : asset.ParentAssetId.GetReferenceFromAssetId();
                (fc as IBriveniaImage).ImageWidth = asset.ImageWidth;
                (fc as IBriveniaImage).ImageHeight = asset.ImageHeight;
                (fc as IBriveniaImage).LastPublished = asset.LastPublished;
            }

            if (!string.IsNullOrEmpty(asset.Thumb))
            {
                fc.Thumbnail = _blobFactory.GetBlob(BriveniaBlobProvider.GenerateBlobId(asset.Thumb, true, false));
            }

            if (!string.IsNullOrEmpty(asset.ImagePreview))
            {
                fc.Preview = _blobFactory.GetBlob(BriveniaBlobProvider.GenerateBlobId(asset.ImagePreview, true, false));
            }
        }

        /// <summary>
        /// Build the meta content properties from the Brivenia Asset into the Episerver IBriveniaContent.
        /// </summary>
        /// <param name="asset">The Brivenia asset</param>
        /// <param name="fc">The Episerver content object of the asset</param>
        private void BuildMetaContent(DigiAsset asset, IBriveniaContent fc)
        {
            foreach (PropertyInfo propInfo in GetBriveniaAttributesForType(fc))
            {
                BriveniaMetafieldAttribute attribute = GetBriveniaAttribute(propInfo);
                // Skipped when there is no overflow data, when the key is missing, or for a
                // property named "folders" in any case. BuildMajorContent fills that property from
                // asset.Folders.
                if (asset.OverflowData == null || !asset.OverflowData.ContainsKey(attribute.JsonId) || propInfo.Name.ToLower() == "folders")
                    continue;

                try
                {
                    JsonElement jsonProperty = asset.OverflowData[attribute.JsonId];
                    // Arrays become List<string>, and numbers are read as Int32, so fractional or
                    // out-of-range values throw. Null and object values leave the property unset.
                    // Type mismatches and read failures are logged below.
                    switch (jsonProperty.ValueKind)
                    {
                        case JsonValueKind.Array:
                            List<string> values = asset.OverflowData[attribute.JsonId].EnumerateArray().Select(o => o.GetString()).ToList();
                            propInfo.SetValue(fc, values);
                            break;

                        case JsonValueKind.String:
                            propInfo.SetValue(fc, asset.OverflowData[attribute.JsonId].GetString());
                            break;

                        case JsonValueKind.Number:
                            propInfo.SetValue(fc, asset.OverflowData[attribute.JsonId].GetInt32());
                            break;

                        case JsonValueKind.True or JsonValueKind.False:
                            propInfo.SetValue(fc, asset.OverflowData[attribute.JsonId].GetBoolean());
                            break;
                    }
                }
                catch (Exception ex)
                {
                    LogManager.GetLogger(GetType()).Error($"BriveniaClient::BuildMetaContent: Failed to convert property: {attribute.JsonId} into something useful. The type of the property is: {propInfo.PropertyType} and the valuekind received is: {asset.OverflowData[attribute.JsonId].ValueKind}");
                    LogManager.GetLogger(GetType()).Error($"BriveniaClient::BuildMetaContent: Error: {ex}");
                }
            }

            foreach (PropertyInfo propInfo in GetBriveniaMediaFormatAttributesForType(fc))
            {
                // Only Blob-typed media format properties are filled.
                if (propInfo.PropertyType == typeof(Blob))
                {
                    var attribute = propInfo.GetCustomAttribute<BriveniaMediaFormatAttribute>();
                    if (string.IsNullOrEmpty(attribute.JsonId) || asset.OverflowData == null)
                        continue;

                    var fileUrl = asset.OverflowData.ContainsKey(attribute.JsonId) ? asset.OverflowData[attribute.JsonId].GetString() : string.Empty;
                    if (string.IsNullOrEmpty(fileUrl))
                        continue;

                    try
                    {
                        propInfo.SetValue(fc, _blobFactory.GetBlob(BriveniaBlobProvider.GenerateBlobId(fileUrl, true, false)));
                    }
                    catch (Exception ex)
                    {
                        LogManager.GetLogger(GetType()).Error($"BriveniaClient::BuildMetaContent:Format: Failed to convert property: {attribute.JsonId} into something useful. The type of the property is: {propInfo.PropertyType} and the valuekind received is: {asset.OverflowData[attribute.JsonId].ValueKind}");
                        LogManager.GetLogger(GetType()).Error($"BriveniaClient::BuildMetaContent Format Error: {ex}");
                    }
                }
            }
        }

        private MediaFormat GetMediaformatFromPropertyInfo(PropertyInfo pi)
        {
            // Check if we already have the properites in cache
            if (briveniaMediaFormatAttributes.TryGetValue(pi.DeclaringType + "." + pi.Name, out MediaFormat cachedAttribute))
            {
                // Found properties, return them instead of refetching
                return cachedAttribute;
            }

            // Not found, fetch them
            cachedAttribute = pi.BriveniaMediaFormat();

            // Add to cache
            briveniaMediaFormatAttributes.TryAdd(pi.DeclaringType + "." + pi.Name, cachedAttribute);

            return cachedAttribute;
        }

        /// <summary>
        /// Simple cached method to retrieve the BriveniaAttribute for a field.
        /// </summary>
        /// <param name="pi">The PropertyInfo of the object for which we would like its BriveniaAttribute</param>
        /// <returns></returns>
        private BriveniaMetafieldAttribute GetBriveniaAttribute(PropertyInfo pi)
        {
            // Check if we already have the properites in cache
            if (briveniaPropertyAttributes.TryGetValue(pi.DeclaringType + "." + pi.Name, out BriveniaMetafieldAttribute cachedAttribute))
            {
                // Found properties, return them instead of refetching
                return cachedAttribute;
            }

            // Not found, fetch them
            cachedAttribute = pi.GetCustomAttribute<BriveniaMetafieldAttribute>(true);

            // Add to cache
            briveniaPropertyAttributes.TryAdd(pi.DeclaringType + "." + pi.Name, cachedAttribute);

            return cachedAttribute;
        }

        /// <summary>
        /// Builds the Access Control List for the content.
        /// </summary>
        /// <param name="asset">The Brivenia Asset being built</param>
        /// <param name="fc">The Episerver IBriveniaContent version of the asset</param>
        private void BuildAccessControlList(DigiAsset asset, IBriveniaContent fc)
        {
            IContentSecurityDescriptor acl = fc.GetContentSecurityDescriptor();

            // Each security item with a role mapping grants its level to every mapped CMS role,
            // and unmapped roles are skipped. Write access gives full rights unless IsReadOnlyUser
            // is set; otherwise the item grants Read or NoAccess.
            if (asset.Security != null && asset.Security.Count > 0)
            {
                foreach (SecurityItem securityItem in asset.Security)
                {
                    RoleMappingElement roleMap = _clientConfiguration.RoleMappings.Find(x => x.BriveniaRole.Equals(securityItem.AccessorName));
                    if (roleMap == null)
                    {
                        continue;
                    }
                    AccessLevel read = securityItem.WriteAccess && !Configuration.IsReadOnlyUser ? AccessLevel.Read | AccessLevel.Create | AccessLevel.Edit | AccessLevel.Delete | AccessLevel.Publish : securityItem.ReadAccess ? AccessLevel.Read : AccessLevel.NoAccess;
                    foreach (string role in roleMap.EpiserverRoles)
                    {
                        acl.AddEntry(new AccessControlEntry(role, read));
                    }
                }
            }

            // With no entries, Everyone gets read access so the item stays visible.
            if (!acl.Entries.Any())
            {
                acl.AddEntry(new AccessControlEntry(EveryoneRole.RoleName, AccessLevel.Read));
            }

            // Read-only state follows the principal who builds the object, while the cache key
            // used next holds only the reference and the language.
            if (!acl.HasAccess(PrincipalInfo.CurrentPrincipal, AccessLevel.Edit))
            {
                fc.MakeReadOnly();
            }
        }

        /// <summary>
        /// Builds the Major Content between the Brivenia Asset and the Episerver IBriveniaContent.
        /// </summary>
        /// <param name="asset">The Brivenia Asset</param>
        /// <param name="fc">The Episerver IBriveniaContent object</param>
        private void BuildMajorContent(ContentReference contentLink, DigiAsset asset, IBriveniaContent fc, int languageId)
        {
            fc.Name = asset.Name;
            fc.Title = asset.Name;

            fc.Status = VersionStatus.PreviouslyPublished;
            fc.IsPendingPublish = false;
            // StartPublish is set ten minutes back so the item counts as published at once.
            fc.StartPublish = DateTime.Now.AddMinutes(-10);
            fc.ChangedBy = asset.ImportedBy;
            fc.ContentLink = contentLink;
            fc.ContentGuid = contentLink.ID.GuidFromId();
            fc.Changed = asset.ImportDate;
            fc.CreatedBy = asset.ImportedBy;
            fc.Description = asset.Description;
            fc.Created = asset.ImportDate;
            fc.ItemId = asset.ItemId;
            fc.AssetId = asset.AssetId;
            fc.Saved = DateTime.Now;
            fc.AssetType = asset.AssetType;
            // A null folder list on the asset leaves Folders null.
            fc.Folders = asset.Folders?.Select(folderid => folderid.GetReferenceFromFolderId()).ToList();
            fc.AssetSize = asset.FileSize;
            fc.Keywords = asset.Keywords;
            string mmurltypepath = "asset"; // String to indicate URL to MediaManager should be build with "asset" instead of "proxy" when asset is clicked
            // With MediaManagerUrl set, the link is the base URL followed by
            // /asset/{assetId}/asset; otherwise it is empty.
            fc.MMUrl = !string.IsNullOrEmpty(Configuration.MediaManagerUrl) ? $"{Configuration.MediaManagerUrl}/asset/{contentLink.GetAssetIdFromReference()}/{mmurltypepath}" : "";

            if (!string.IsNullOrEmpty(asset.DownloadSource))
            {
                AssetInfo parsedInfo = BriveniaUrlHelper.ExtractAssetInfo(new Uri(asset.DownloadSource), addToCache: false);
                // The type name combines the AssetType enum name with the extension parsed from
                // the download URL.
                fc.AssetTypeName = ((AssetType)asset.AssetType).ToString() + " (" + parsedInfo.Ext + ")";
            }

            if (languageId == 0)
            {
                languageId = CurrentLanguage.LanguageId;
            }

            // fixed if url is fetched directly from mediamanager after clickthrough from page variations
            fc.RouteSegment = _segmentProvider.GetUrlSegment(asset, new CultureInfo(_clientConfiguration.Languages?.FirstOrDefault(l => l.LanguageId == languageId)?.LanguageShort ?? _clientConfiguration.DefaultLanguageName));
        }

        /// <summary>
        /// Creates an Episerver LanguageSelector from a Brivenia language Id
        /// </summary>
        /// <param name="languageId">The Brivenia language ID</param>
        private LanguageSelector GetLanguageSelectorFromLanguageId(int languageId)
        {
            try
            {
                if (languageId == 0)
                {
                    languageId = CurrentLanguage.LanguageId;
                }
                // A missing language or a null Languages throws here. The exception is logged and
                // null is returned, so the content is built without a selector.
                return new LanguageSelector(_clientConfiguration.Languages.FirstOrDefault(l => l.LanguageId == languageId).LanguageShort);
            }
            catch (Exception e)
            {
                LogManager.GetLogger(GetType()).Error($"BriveniaClient::GetLanguageSelectorFromLanguageId: Error: {e}");
            }
            return null;
        }

        protected Type GetTypeFromAssetType(int typeId)
        {
            // With no mapping table, or no entry for the ID, the result is BriveniaFile.
            if (Configuration.AssetTypeMappings != null && Configuration.AssetTypeMappings.ContainsKey(typeId))
            {
                return Configuration.AssetTypeMappings[typeId];
            }
            return typeof(BriveniaFile);
        }
    }
}
