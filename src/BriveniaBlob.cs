/*
 * Serves and stores media binaries through a remote asset service instead of local storage. Write
 * uploads the posted file and records the returned item id in UploadItemId. OpenRead parses the
 * blob id into asset details and returns a locally cached blob when one exists. Otherwise it
 * downloads the asset, writes it into that blob and reopens it. Non-download requests for
 * unpreviewable asset types, and failures, get an embedded SVG icon chosen by extension.
 */
using Brivenia.Models;
using Brivenia.Optimizely.Extensions;
using Brivenia.Optimizely.Helpers;
using Brivenia.Optimizely.Helpers.Internal;
using EPiServer.Framework.Blobs;
using EPiServer.Logging;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.FileProviders;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using EPiServer.ServiceLocation;
using Blob = EPiServer.Framework.Blobs.Blob;
using System.Collections.Generic;
using Brivenia.Optimizely.Configuration;
using Brivenia.Optimizely.Constants;
using Microsoft.AspNetCore.Http;

namespace Brivenia.Optimizely.Models
{
    public class BriveniaBlob : Blob
    {
        private Injected<IHttpContextAccessor> _context { get; set; }
        private Injected<EPiServer.Framework.Localization.LocalizationService> _localizationService { get; set; }
            
        /// <summary>
        /// Resolves the route helper from the global service locator on each call and returns the
        /// content routed for the current request, which may be null.
        /// </summary>
        public static EPiServer.Core.IContent? GetCurrentContent()
        {
            return EPiServer.ServiceLocation.ServiceLocator.Current!.GetInstance<EPiServer.Web.Routing.IContentRouteHelper>().Content;
        }

        public int UploadItemId { get; set; }

        private readonly BriveniaServiceWrapper _briveniaServiceWrapper =
            EPiServer.ServiceLocation.ServiceLocator.Current.GetInstance<BriveniaServiceWrapper>();

        private readonly IBlobFactory blobFactory =
            EPiServer.ServiceLocation.ServiceLocator.Current.GetInstance<IBlobFactory>();
        
        private static CookieContainer cookieContainer = null!;
        private static HttpClientHandler handler = null!;

        static EpiserverConfig config = null!;

        private readonly ConcurrentDictionary<string, IFileInfo> cachedSvgs = new ConcurrentDictionary<string, IFileInfo>();
        private readonly IBriveniaClient client =
            EPiServer.ServiceLocation.ServiceLocator.Current.GetInstance<IBriveniaClient>();

        /// <summary>
        /// Field initializers run before this body, so client is already resolved here; the static
        /// fields are set only while null, so the first instance creates them and later ones share
        /// them.
        /// </summary>
        public BriveniaBlob(Uri id) : base(id)
        {

            if (handler == null)
            {
                cookieContainer = new CookieContainer();
                handler = new HttpClientHandler { CookieContainer = cookieContainer };
            }

            if (config == null)
            {
                config = client.Configuration.RemoteConfig;
            }
        }

        /// <summary>
        /// Everything written here is discarded, so content reaches the service only through Write.
        /// </summary>
        public override Stream OpenWrite()
        {
            return Stream.Null;
        }

        public override void Write(Stream data)
        {
            string filename = "unknown";
            // Picks the file name by size: with form files of 10 and 20 bytes and 20 bytes of
            // data, the second name is used. The first equal size wins, and no match keeps
            // "unknown". This needs a current request with form content.
            foreach (var f in _context.Service.HttpContext!.Request.Form.Files)
            {
                if (f.Length == data.Length)
                {
                    filename = f.FileName;
                    break;
                }
            }
            
            try
            {
                // Blocks on the upload; a zero item id leaves UploadItemId unchanged.
                UploadResponse uploadResponse = _briveniaServiceWrapper.UploadFile(data, filename, client.Configuration.RemoteConfig.UploadName).Result;

                if (uploadResponse.ItemId != 0)
                {
                    UploadItemId = uploadResponse.ItemId;
                }
            }
            catch
            {
                // Upload failures notify the editor with localized texts, are logged, then
                // rethrown so the caller still sees them; the name lookup above is outside this
                // handling.
                client.NotifyEditor(
                    _localizationService.Service.UITranslate("/brivenia/messages/notification/type/brivenianotification"),
                    _localizationService.Service.UITranslate("/brivenia/messages/notification/subject/upload"),
                    _localizationService.Service.UITranslate("/brivenia/messages/notification/content/uploadingfailed"),
                    "");

                LogManager.GetLogger(GetType()).Error("BriveniaBlob::Write: Unable to upload file to Brivenia.");
                throw;
            }
        }

        public override Stream OpenRead()
        {

            try
            {
                //determine file type, name and id
                var assetInfo = BriveniaUrlHelper.ExtractAssetInfo(ID);

                // Id of the local blob that caches this asset variant, looked up below and filled
                // after a download.
                Uri blobId = BlobHelper.GenerateEpiBlobUriWithUniqueAssetIdentifier(assetInfo.AssetId, assetInfo.MediaFormat, assetInfo.Ext, assetInfo.AssetType);

                // Asset types outside the previewable list get an icon instead of content unless
                // the id asks for a download.
                if (GlobalConstants.PreviewAbleAssetTypes.All(x => x != assetInfo.AssetType.ToInt()) && !assetInfo.Download)
                {
                    return GetFallbackIconStream(assetInfo.Ext);
                }

               
                try
                {
                    var provider = new FileExtensionContentTypeProvider();

                    // If the extension is missing from the third dash-separated piece of the third
                    // path segment, the content type comes from the extension. An unknown
                    // extension gives application/octet-stream, and errors such as a short path
                    // are ignored.
                    if (!ID.Segments[2].Split('-')[2].Contains(assetInfo.Ext))
                    {
                        provider.TryGetContentType("temp" + assetInfo.Ext, out var correctFileType);

                        _context.Service.HttpContext!.Response.ContentType = correctFileType ?? "application/octet-stream";
                    }
                }
                catch
                {
                    //ignored
                }

                //try to fetch from blob
                Blob? blob = this.blobFactory.GetBlob(blobId);
                // An existing cached blob is returned directly; an error opening it falls through
                // to a fresh download.
                try
                {
                    if (blob != null)
                    {
                        return blob.OpenRead();
                    }
                }
                catch
                {
                    //ignored
                }

                // The response below is disposed on return, so its body is copied into the blob
                // before a read stream is opened on it.
                string briveniaUrl = BriveniaUrlHelper.GenerateAssetUrl(client, assetInfo.AssetId, assetInfo.AssetType, assetInfo.MediaFormat, assetInfo.Ext);

                using HttpResponseMessage msg = _httpClient.GetAsync(briveniaUrl).Result;

                if (msg.IsSuccessStatusCode && msg.Content.Headers.ContentLength > 0)
                {
                    blob!.Write(msg.Content.ReadAsStreamAsync().Result);
                    return blob.OpenRead();
                }

                LogManager.GetLogger(GetType())
                    .Error($"BriveniaBlob::OpenRead: Cannot Read Asset stream OpenRead() Uri: {blobId} BriveniaUrl: {briveniaUrl}");

                return GetFallbackIconStream(assetInfo.Ext);
            }
            catch (Exception ex)
            {
                // Any other error is logged and answered with the generic icon, since the
                // extension may be unknown here.
                LogManager.GetLogger(GetType())
                    .Error("BriveniaBlob::OpenRead: Cannot Read Asset stream OpenRead(): " + ex.Message, ex);
            }

            return GetFallbackIconStream();
        }

        /// <summary>
        /// With no extension or no mappings, returns Unknown. Otherwise the predefined types are
        /// tried in order, and the first whose mapping has an extension containing the given one
        /// without its dot wins. For .png with Images mapped to png, Resources.Images.svg is used;
        /// tif would also match tiff.
        /// </summary>
        private Stream? GetFallbackIconStream(string extension = "")
        {
            var predefinedIconTypes = new[] { "Text", "Spreadsheet", "Images", "Presentation", "Zip", "Sound", "Video" };

            var fallbackIconMappings = client.Configuration.FallbackIconMappings;

            if (_context.Service.HttpContext != null) 
                _context.Service.HttpContext.Response.ContentType = "image/svg+xml";
            
            if (string.IsNullOrEmpty(extension) || fallbackIconMappings == null)
            {
                return GetCachedFallbackStream("Resources.Unknown.svg");
            }

            //Find the first predefined type which contains the extension in fallbackiconmappings
            var containedFormat = predefinedIconTypes.FirstOrDefault(x =>
                fallbackIconMappings.FirstOrDefault(fb => fb.DocumentType == x)?.Extensions.Any(ex =>
                    ex.Contains(extension.TrimStart('.'))) == true);

            if (containedFormat != null)
            {
                return GetCachedFallbackStream($"Resources.{containedFormat}.svg");
            }

            return GetCachedFallbackStream("Resources.Unknown.svg");
        }

        /// <summary>
        /// File info is cached per resource name for this instance, and each call opens a new
        /// stream the caller owns.
        /// </summary>
        private Stream? GetCachedFallbackStream(string fallbackIcon)
        {
            if (!cachedSvgs.TryGetValue(fallbackIcon, out var svgFile))
            {
                EmbeddedFileProvider embedded = new EmbeddedFileProvider(Assembly.GetExecutingAssembly());

                svgFile = embedded.GetFileInfo(fallbackIcon);
                cachedSvgs.TryAdd(fallbackIcon, svgFile);
            }

            if (svgFile == null)
            {
                return null;
            }

            return svgFile.CreateReadStream();
        }

        private static HttpClient _httpClient = new HttpClient();

    }

    
}
