/*
 * Presents assets and folders held by an IBriveniaClient as CMS content under the "DIGI" provider
 * key. Reads branch on the reference ID: int.MaxValue yields a placeholder asset, negative IDs are
 * folders looked up in the client's folder dictionary by ID and language, and other IDs are assets
 * fetched from the client, with in-memory drafts served first when a work ID is set. Save keeps
 * edited assets in a locked draft list until a publish call pushes them to the client and drops
 * them from that list. CMS caching is cancelled for this provider's content, so reads go back to
 * the client. _Client stays unset until Initialize runs, so the members that use it depend on that
 * call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

using EPiServer.DataAbstraction;
using EPiServer.Framework.Blobs;
using EPiServer.Framework.Cache;
using EPiServer.ServiceLocation;

using EPiServer;
using EPiServer.Core;
using EPiServer.Shell;
using EPiServer.Web;
using EPiServer.Construction;
using EPiServer.Security;
using EPiServer.DataAccess;
using EPiServer.Web.Routing;
using EPiServer.Framework.Localization;

using Brivenia.Optimizely.Constants;
using Brivenia.Optimizely.Helpers.Internal;
using Brivenia.Optimizely.Configuration;
using Brivenia.Optimizely.Extensions;
using Brivenia.Optimizely.Models;
using Brivenia.Optimizely.Models.Media;

using Microsoft.AspNetCore.Http;
using EPiServer.Logging;

// ReSharper disable once CheckNamespace
namespace Brivenia.Optimizely
{
    public class BriveniaContentProvider : ContentProvider
    {
        /// <summary>
        /// Provider name stamped on every reference that Save, Copy and ResolveContent build, and
        /// the key GetEntryPoint uses to find the registered provider.
        /// </summary>
        public const String KEY = "DIGI";
        private readonly LocalizationService _localizationService;
        private Injected<IHttpContextAccessor> _context { get; set; }

        /// <summary>
        /// Assets checked out by Save, held per provider instance; every read and write locks on
        /// the list itself, LoadContent returns an entry while its reference has a nonzero work ID,
        /// and a successful publish removes it.
        /// </summary>
        private List<IBriveniaContent> _draftContent = new List<IBriveniaContent>();
        
        public BriveniaContentProvider()
        {
            _localizationService = ServiceLocator.Current.GetInstance<LocalizationService>();
        }

        public override void Initialize(String name, System.Collections.Specialized.NameValueCollection config)
        {
                    base.Initialize(name, config);
            // Assigned here rather than in the constructor, so RemoveCachedContent and every load,
            // save or resolve needs Initialize to have run first.
            this._Client = ServiceLocator.Current.GetInstance<IBriveniaClient>();
        }

        public void RemoveCachedContent(int itemId)
        {
                    // The integer asset ID is turned into a provider reference before the client
                    // is asked to drop its cached copy.
                    this._Client.RemoveCachedContent(ConversionHelper.GetReferenceFromAssetId(itemId), true);
        }
        
        protected Injected<IdentityMappingService> IDService { get; set; }
        protected Injected<IContentTypeRepository> TypeRepo { get; set; }
        protected Injected<IContentFactory> ContentFac { get; set; }
        protected Injected<IContentRepository> Repo { get; set; }
        protected Injected<ISynchronizedObjectInstanceCache> _Cache { get; set; }

        protected Injected<IBlobFactory> _BlobFactory { get; set; }
        protected Injected<UrlResolver> _Resolver { get; set; }
        protected Injected<IMediaUrlSegmentProvider> _SegmentProvider { get; set; }

        protected IBriveniaClient _Client { get; set; }
        protected Injected<DAMIntegrationConfiguration> _Config { get; set; }

        protected override IContent LoadContent(ContentReference contentLink, ILanguageSelector languageSelector)
        {
            // Resolved once up front because folder cache keys and asset fetches both need the
            // language.
            var languageId = LanguageHelper.GetLanguageId(languageSelector, _Client);

            // int.MaxValue is the reference Save returns for an upload whose route segment has no
            // numeric prefix, so it is answered with a placeholder asset under the entry point.
            if (contentLink.ID == int.MaxValue)
            {
                return _Client.CreateFakeAsset(contentLink, EntryPoint);
            }

            // Negative IDs are folders, served only from the client's in-memory folder dictionary.
            if (contentLink.ID < 0)
            {
                var cacheKey = contentLink.ToCacheKey(languageId);

                // When no entry exists for the requested language, every key is decoded and the
                // language of the first entry with the same ID is used, so a folder cached only in
                // another language is still found; with no match at all the lookup below yields
                // null.
                if (!_Client.Folders.ContainsKey(cacheKey))
                {
                    foreach (KeyValuePair<string, ContentFolder> keyValuePair in _Client.Folders)
                    {
                        var reverse = BriveniaExtensions.ReverseFolderCacheKey(keyValuePair.Key);

                        if (reverse.AssetId == contentLink.ID)
                        {
                            cacheKey = contentLink.ToCacheKey(reverse.LanguageId);
                            break;
                        }
                    }
                }

                return _Client.Folders.TryGetValue(cacheKey, out var folder) ? folder : null;
            }
            
            // Save sets WorkID to 1 on checkout, so a nonzero work ID means an edited copy may be
            // waiting; drafts are matched by ID alone, ignoring language, and a miss falls through
            // to the client.
            if (contentLink.WorkID != 0)
            {
                IBriveniaContent content;
                lock (_draftContent) content = _draftContent.FirstOrDefault(p => p.ContentLink.ID.Equals(contentLink.ID));
                if (content != null)
                {
                    return content;
                }   
            }

            return _Client.GetContentAsset(contentLink, EntryPoint, languageId);
        }

        protected override void SetCacheSettings(ContentReference contentReference, IEnumerable<GetChildrenReferenceResult> children, CacheSettings cacheSettings)
        {
            // Cancelling before calling the base keeps the CMS from caching child lists of this
            // provider's content.
            cacheSettings.CancelCaching = true;
            base.SetCacheSettings(contentReference, children, cacheSettings);
        }

        protected override void SetCacheSettings(IContent content, CacheSettings cacheSettings)
        {
            // Same for single items, so edits made on the client side show up on the next load.
            cacheSettings.CancelCaching = true;
            base.SetCacheSettings(content, cacheSettings);
        }

        protected override IList<GetChildrenReferenceResult> LoadChildrenReferencesAndTypes(ContentReference contentLink, string languageId, out bool languageSpecific)
        {
            var httpContext = _context.Accessor.Invoke().HttpContext;
            
            // Because && binds tighter than ||, the first test is "own provider and non-negative
            // ID"; asset IDs, an empty folder structure or a request from the admin content tree
            // all report no children by returning null.
            if (
                contentLink.ProviderName == ProviderKey && contentLink.ID >= 0 
                || this._Client.ParentFolders == null 
                || (httpContext != null && httpContext.Request.Path.Value.Contains("/EPiServer.Cms.UI.Admin/ContentTree/")))
            {
                languageSpecific = false;

                return null;
            }

            languageSpecific = false;

            var retList = new List<GetChildrenReferenceResult>();

            // Subfolders are listed first, looked up in ParentFolders under the current client
            // language rather than the requested languageId.
            if (_Client.ParentFolders.ContainsKey(contentLink.ToCacheKey(_Client.CurrentLanguage.LanguageId)))
            {
                foreach (var parentFolder in _Client.ParentFolders[contentLink.ToCacheKey(_Client.CurrentLanguage.LanguageId)])
                {
                    retList.Add(
                        new GetChildrenReferenceResult
                        {
                            ContentLink = parentFolder.ContentLink,
                            IsLeafNode = false,
                            ModelType = parentFolder.GetType()
                        });
                }
            }

            // A tree request filtered to folder types gets only the subfolders, skipping the asset
            // query.
            if (httpContext != null && httpContext.Request.Query["typeIdentifiers"] == "episerver.core.contentfolder")
            {
                return retList;
            }

            // The type ten frames up the stack decides whether the full asset list under the entry
            // point is returned; that depth depends on the CMS call chain, and a missing declaring
            // type gives an empty name.
            var caller = new StackFrame(10).GetMethod().DeclaringType;
            var callerClassName = caller != null ? caller.FullName : "";
            
            var validNamespaces = _Config.Service.ValidFullSearchNamespaces;

            // Under the entry point, callers whose full type name is not in
            // ValidFullSearchNamespaces get only the folders; for other parents this list is not
            // consulted.
            if (callerClassName == null || (!validNamespaces.Contains(callerClassName) && EntryPoint.CompareToIgnoreWorkID(contentLink)))
            {
                return retList;
            }

            if (EntryPoint.CompareToIgnoreWorkID(contentLink))
            {
                // The entry point's own assets are asked for with EmptyReference, so the client
                // treats it as its root.
                retList.AddRange(_Client.GetChildrenReferences(ContentReference.EmptyReference));

                return retList;
            }

            if (contentLink.ID < 0)
            {
                // For a negative (folder) ID the client's children of that folder are appended
                // after its subfolders.
                retList.AddRange(_Client.GetChildrenReferences(contentLink));
            }

            return retList;
        }

        /// <summary>
        /// Runs lazily as an iterator, so nothing is fetched until the caller enumerates; an
        /// unresolved language yields an empty sequence.
        /// </summary>
        protected override IEnumerable<IContent> LoadContents(IList<ContentReference> contentReferences, ILanguageSelector selector)
        {
            var language = LanguageHelper.GetLanguage(selector, _Client);
            
            if (language == null)
            {
                yield break;
            }

            var folderReferences = contentReferences.Where(cr => cr.ID < 0);

            foreach (ContentReference cr in folderReferences)
            {
                // Folders missing from the dictionary for this language are skipped silently
                // rather than failing the batch.
                if (_Client.Folders.TryGetValue(cr.ToCacheKey(language.LanguageId), out var folder))
                    yield return folder;
            }

            var assetReferences = contentReferences.Where(cr => cr.ID >= 0).ToList();

            if (assetReferences.Any())
            {
                var batchSize = GlobalConstants.Content.MAX_QUERY_CONTENT_COUNT;
                var requestedCount = 0;
                var contentAssets = new List<IContent>();
                var cursorPosition = 0;

                // Requests above the batch limit are split: with a limit of 100 and 250 references
                // the loop asks for items 0–99, 100–199 and 200–249, as requestedCount goes 100,
                // 200, 300 and stops.
                if (assetReferences.Count > batchSize)
                {
                    while (requestedCount < assetReferences.Count)
                    {
                        contentAssets.AddRange(_Client.GetContentAssets(assetReferences.Skip(cursorPosition*batchSize).Take(batchSize).ToList(), EntryPoint, language.LanguageId));
                        cursorPosition++;
                        requestedCount = requestedCount + batchSize;
                    }
                }
                else
                {
                    contentAssets.AddRange(_Client.GetContentAssets(assetReferences.ToList(), EntryPoint, language.LanguageId));
                }
                
                foreach (var content in contentAssets)
                {
                    // Only assets whose reference was actually requested are yielded; each GUID is
                    // rebuilt from the ID in its old GUID plus the resolved language ID.
                    if (contentReferences.Contains(content.ContentLink))
                    {
                        content.ContentGuid = ConversionHelper.GuidFromIdLanguageId(ConversionHelper.IdFromGuid(content.ContentGuid), language.LanguageId);
                        yield return content;
                    }
                }
            }
        }

        public override void DeleteChildren(ContentReference contentLink, bool forceDelete)
        {
        }

        public override void MoveToWastebasket(ContentReference contentLink, string deletedBy)
        {
        }

        public override ContentReference Copy(ContentReference contentLink, ContentReference destinationLink, bool publishOnDestination, AccessLevel requiredSourceAccess)
        {
            // Only an asset (positive ID) into a folder (negative ID) is allowed; the asset is
            // linked into the folder by the client rather than duplicated, so the original
            // reference is returned.
            if (contentLink.ID > 0 && destinationLink.ID < 0)
            {
                this._Client.AddAssetToFolder(contentLink, destinationLink, false, null);
                return contentLink;
            }

            // Every other combination, including ID 0, throws with a localized message.
            throw new EPiServerException(_localizationService.UITranslate("/brivenia/messages/exception/copycontent"));
        }

        public override ContentReference Save(IContent content, SaveAction action)
        {
            if (content is UploadFile uploadFile)
            {
                // Only uploads whose blob is a BriveniaBlob are linked into the parent folder in
                // the current language; the editor is notified only for a positive upload item ID.
                if (uploadFile.BinaryData is BriveniaBlob briveniaBlob)
                {
                    var uploadId = briveniaBlob.UploadItemId;

                    this._Client.AddAssetToFolder(ConversionHelper.GetReferenceFromAssetId(uploadId), content.ParentLink, true, this._Client.CurrentLanguage.LanguageId);

                    if(uploadId > 0) {
                         this._Client.NotifyEditor(
                            _localizationService.UITranslate("/brivenia/messages/notification/type/brivenianotification"),
                            _localizationService.UITranslate("/brivenia/messages/notification/subject/uploadsuccessful"),
                            _localizationService.UITranslate("/brivenia/messages/notification/content/uploadsuccessful"),
                            "");
                    }
                }

                var routeSegment = uploadFile.RouteSegment;
                // The text before the first '-' of the route segment is taken as the asset ID,
                // e.g. "1234-photo" returns reference 1234; otherwise the int.MaxValue placeholder
                // reference is returned.
                if (!string.IsNullOrWhiteSpace(routeSegment) && int.TryParse(routeSegment.Split('-')[0], out int id))
                {
                    return new ContentReference(id, 0, KEY);
                }

                return new ContentReference(Int32.MaxValue, 0, KEY);
            }

            if (content is ContentFolder)
            {
                // Saving a folder only notifies the editor; nothing is sent to the client and the
                // same ID is returned under this provider's key.
                this._Client.NotifyEditor(
                            _localizationService.UITranslate("/brivenia/messages/notification/type/brivenianotification"),
                            _localizationService.UITranslate("/brivenia/messages/notification/subject/savecontent"),
                            _localizationService.UITranslate("/brivenia/messages/notification/content/savecontent"),
                            "");

                return new ContentReference(content.ContentLink.ID, 0, KEY);
            }

            if (content is IBriveniaContent digicontent)
            {
                // A first save checks the asset out by mutating its own reference to work ID 1 and
                // storing it as a draft, so later loads with that work ID return this object.
                if (content.ContentLink.WorkID == 0)
                {
                    digicontent.Status = VersionStatus.CheckedOut;
                    digicontent.ContentLink.WorkID = 1;
                    lock (_draftContent) _draftContent.Add(digicontent);
                    
                    this._Client.NotifyEditor(
                        _localizationService.UITranslate("/brivenia/messages/notification/type/brivenianotification"),
                        _localizationService.UITranslate("/brivenia/messages/notification/subject/editingcontent"),
                        _localizationService.UITranslate("/brivenia/messages/notification/content/editingcontent"),
                        "");
                }
                else
                {
                    // Non-publish saves leave the draft as it is in memory and send nothing to the
                    // client.
                    if (action != SaveAction.Publish)
                    {
                        return digicontent.ContentLink;
                    }
                    
                    // If the client rejects the asset, it stays a checked-out draft with work ID
                    // 1.
                    if (!_Client.SaveAsset(digicontent))
                    {
                        return digicontent.ContentLink;
                    }
                    
                    // After a successful publish the reference returns to work ID 0, the draft is
                    // dropped by ID and the client's cached copy is removed, so the next load
                    // fetches fresh data.
                    digicontent.ContentLink.WorkID = 0;
                    digicontent.Status = VersionStatus.Published;
                        
                    lock (_draftContent) _draftContent.RemoveAll(x => x.ContentLink.ID.Equals(digicontent.ContentLink.ID));
                        
                    _Client.RemoveAsset(digicontent.ContentLink, true);
                    LogManager.GetLogger(GetType()).Debug($"BriveniaContentProvider::Save: Asset {digicontent.ContentLink.ID} has been removed from cache");
                }

                return digicontent.ContentLink;
            }

            return base.Save(content, action);
        }
        
        public override IContent GetDefaultContent(IContent parentContent, int contentTypeID, ILanguageSelector languageSelector)
        {
            // The base default is used only to decide whether to notify about a new folder; the
            // returned object is always built from the UploadFile content type under the given
            // parent.
            var content = base.GetDefaultContent(parentContent, contentTypeID, languageSelector);
            
            if (content is ContentFolder)
            {
                this._Client.NotifyEditor(
                    _localizationService.UITranslate("/brivenia/messages/notification/type/brivenianotification"),
                    _localizationService.UITranslate("/brivenia/messages/notification/subject/createfolder"),
                    _localizationService.UITranslate("/brivenia/messages/notification/content/createfolder"),
                    "");
            }
            
            return this.DependencyHelper.ContentFactory.CreateContent(TypeRepo.Service.Load(typeof(UploadFile)), new BuildingContext(TypeRepo.Service.Load(typeof(UploadFile)))
            {
                Parent = parentContent, LanguageSelector = languageSelector, SetPropertyValues = true
            }) as IContentMedia;
        }

        protected override ContentResolveResult ResolveContent(Guid contentGuid)
        {
            // GUIDs that fail IsGuidOk are not handled by this provider.
            if (!ConversionHelper.IsGuidOk(contentGuid))
            {
                return null;
            }

            var result = new ContentResolveResult
            {
                ContentLink = new ContentReference(ConversionHelper.IdFromGuid(contentGuid), KEY), UniqueID = contentGuid
            };

            // The content is loaded to confirm it exists and to get its type ID for the URI; a
            // null language selector is passed to LoadContent.
            var content = this.LoadContent(result.ContentLink, null);

            if (content == null)
            {
                return null;
            }

            result.ContentUri = ConstructContentUri(content.ContentTypeID, result.ContentLink, result.UniqueID);

            return result;
        }

        protected override ContentResolveResult ResolveContent(ContentReference contentLink)
        {
            // References from other providers are rejected.
            if (contentLink.ProviderName != BriveniaContentProvider.KEY)
            {
                return null;
            }

            var result = new ContentResolveResult();

            result.ContentLink = contentLink;
            // The GUID here comes from the ID alone, unlike LoadContents, which also folds in the
            // language.
            result.UniqueID = ConversionHelper.GuidFromId(result.ContentLink.ID);

            var content = LoadContent(result.ContentLink, null);

            if (content == null)
            {
                return null;
            }

            result.ContentUri = ConstructContentUri(content.ContentTypeID, result.ContentLink, result.UniqueID);

            return result;
        }

        protected override IList<MatchingSegmentResult> ListMatchingSegments(ContentReference parentLink, string urlSegment)
        {
            // URL segments are resolved only directly under the entry point, using the current
            // client language's short code; under any other parent no match is reported.
            if (parentLink.CompareToIgnoreWorkID(EntryPoint))
            {
                var result = this._SegmentProvider.Service.GetAssetPropertiesFromUrlSegment(urlSegment, _Client.CurrentLanguage.LanguageShort);
                var matchingSegment = new MatchingSegmentResult
                {
                    ContentLink = ConversionHelper.GetReferenceFromAssetId(result.AssetId),
                    Language = result.SelectedLanguage
                };

                return new[] {matchingSegment};
            }

            return new List<MatchingSegmentResult>();
        }

        public static ContentReference GetEntryPoint()
        {
            var provider = ServiceLocator.Current.GetInstance<IContentProviderManager>().GetProvider(BriveniaContentProvider.KEY);
            // Looks up the provider registered under KEY and returns its configured entry point.
            return provider.EntryPoint;
        }

        public static ContentFolder CreateEntryPoint(String name)
        {
            var repo = ServiceLocator.Current.GetInstance<IContentRepository>();

            // see if exist
            var entry = repo.GetBySegment(ContentReference.GlobalBlockFolder, name, LanguageSelector.AutoDetect()) as ContentFolder;
            // A missing folder, or content with that name that is not a ContentFolder, leads to a
            // new folder being created.
            if (entry == null)
            {
                entry = repo.GetDefault<ContentFolder>(ContentReference.GlobalBlockFolder);
                entry.Name = name;
                // AccessLevel.NoAccess skips the access check, and the folder is reloaded from the
                // saved reference so the returned instance is the published one.
                ContentReference saved = repo.Save(entry, SaveAction.Publish, AccessLevel.NoAccess);
                entry = repo.Get<ContentFolder>(saved);
            }
            return entry;
        }
    }
}
