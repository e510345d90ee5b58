/*
 * Builds and parses URLs for Brivenia assets that are served through Optimizely content routing.
 * MediaFormatUrl resolves a content reference with UrlResolver and adds a media format, and the
 * preview, thumbnail and view link helpers are built on it. GenerateAssetUrl writes an
 * underscore-delimited file name holding the asset id, media format, destination, type, output
 * ident, access key and download flag. ExtractAssetInfo reads that layout back into an AssetInfo,
 * and also reads a query-string form and an Optimizely blob URI form. Thumbnail and preview
 * rendering go to the first registered IAssetPreviewRenderer that accepts the content.
 */
using Brivenia.Metadata.ResponseModels.ReturnModels.ColumnValueListModels;
using Brivenia.Models.Metadata;
using Brivenia.Optimizely.Constants;
using Brivenia.Optimizely.Constants.Enums;
using Brivenia.Optimizely.Factories;
using Brivenia.Optimizely.Helpers.Internal;
using Brivenia.Optimizely.Models.Media;
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Web;

namespace Brivenia.Optimizely.Helpers
{
    public static class BriveniaUrlHelper
    {
        /// <summary>
        /// A numeric format name goes into the query string and any other name becomes a path
        /// segment. For example, "Thumbnail" gives "/x/Thumbnail", "65536" gives
        /// "/x?mediaformatid=65536", and "0" gives the bare "/x". A null reference returns an empty
        /// string.
        /// </summary>
        public static string MediaFormatUrl(this ContentReference contentReference, string formatName)
        {
            if (contentReference == null)
            {
                return string.Empty;
            }
            // The resolver is looked up on every call. The URL is kept relative and resolved in
            // the default context mode.
            var binary = ServiceLocator.Current.GetInstance<UrlResolver>().GetUrl(contentReference, null, new VirtualPathArguments
            {
                ForceAbsolute = false,
                ContextMode = ContextMode.Default
            });
            if (int.TryParse(formatName, out var number))
            {
                if (number == 0)
                {
                    // Only this branch replaces a null resolved URL with "". In the other two
                    // branches, string interpolation renders null as an empty string.
                    return binary ?? ""; //Return only path
                }
                return $"{binary}?{AssetInfo.MediaFormatKey}={formatName}"; //Return with special mediaformat parameter
            }
            return $"{binary}/{formatName}"; //Return the default way
        }

        /// <summary>
        /// The urlHelper argument is not used. This overload lets views call the same logic as
        /// Url.MediaFormatUrl(...).
        /// </summary>
        public static string MediaFormatUrl(this IUrlHelper urlHelper, ContentReference contentReference, string formatName)
        {
            return MediaFormatUrl(contentReference, formatName);
        }

        public static string GetPreviewLink(this IBriveniaContent asset)
        {
            // "Preview" is not numeric, so it is appended as a path segment: "/x/Preview".
            return asset.ContentLink.MediaFormatUrl("Preview");
        }

        public static string GetThumbnailLink(this IBriveniaContent asset)
        {
            // This follows the same path-segment route as the preview link: "/x/Thumbnail".
            return asset.ContentLink.MediaFormatUrl("Thumbnail");
        }

        public static string GetAssetViewLink(this IBriveniaContent asset)
        {
            // This uses UrlResolver.Current, not the service locator, and adds no media format.
            var urlResolver = EPiServer.Web.Routing.UrlResolver.Current;

            // Only the text before the first comma of the resolved URL is kept. A URL without a
            // comma is returned whole.
            return urlResolver.GetUrl(asset.ContentLink, null, new VirtualPathArguments
            {
                ContextMode = ContextMode.Default,
            }).Split(',')[0];
        }

        public static string GetVideoLink(this IBriveniaVideo asset, int mediaFormat = 0)
        {
            var client = ServiceLocator.Current.GetInstance<IBriveniaClient>();
            // A format of 0 means "use the configured default video format", so format id 0 itself
            // cannot be requested here.
            if(mediaFormat == 0)
                mediaFormat = client.Configuration.DefaultVideoMediaformat;
            // The asset id is the content reference ID, and the type is asset.AssetType's
            // ToString().
            return client.GenerateAssetUrl(ConversionHelper.GetAssetIdFromReference(asset.ContentLink).ToString(), asset.AssetType.ToString(),
                mediaFormat.ToString());
        }

        /// <summary>
        /// Example with assetid "53227", mediaformatid "65536", assettype "4" and extension "jpg":
        /// the result is base +
        /// "dmm3bwsv3/53227_65536_{destination}_4_{PREVIEW}_0_{accesskey}_False.jpg".
        /// ExtractAssetInfo splits on '_' and depends on these positions.
        /// </summary>
        public static string GenerateAssetUrl(this IBriveniaClient client, string assetid, string assettype,
            string mediaformatid, string extension = null)
        {
            StringBuilder url;
            // The CDN base is used only for the video asset type, with CDN playback configured and
            // a non-empty CDN base URL. Every other case uses Baseurl.
            if (assettype.ToInt(0) == GlobalConstants.AssetTypes.Video && client.Configuration.VideoPlaybackType == VideoPlaybackType.Cdn && !string.IsNullOrEmpty(client.Configuration.VideoCdnBaseUrl))
            {
                url = new StringBuilder(client.Configuration.VideoCdnBaseUrl +
                                        "dmm3bwsv3/");
            }
            else
            {
                url = new StringBuilder(client.Configuration.Baseurl +
                                        "dmm3bwsv3/");
            }

            url.Append(assetid);
            url.Append("_" + mediaformatid);
            // GetDestinationId returns FrontendDataSM whatever its arguments are.
            url.Append("_" + GetDestinationId(assettype.ToInt(0), mediaformatid.ToInt(0)));
            url.Append("_" + assettype);
            url.Append("_" + GlobalConstants.OutputIdent.PREVIEW);
            url.Append("_0");
            // The wrapper is resolved on every call. Its access key ends up in the URL at index 6
            // when split on '_'.
            url.Append("_" + ServiceLocator.Current.GetInstance<BriveniaServiceWrapper>().AccessKey);
            // This appends "False", the text of bool false, which ExtractAssetInfo reads back at
            // index 7 with Boolean.TryParse.
            url.Append("_" + false);
            // A null extension gives "._", a value with a leading dot such as ".png" is kept, and
            // "jpg" becomes ".jpg".
            url.Append(extension == null ? "._" : extension.StartsWith(".") ? extension : "." + extension);

            return url.ToString();
        }

        public static int GetDestinationId(int assetType, int formatId)
        {
            return GlobalConstants.Destination.FrontendDataSM;
        }



        /// <summary>
        /// Video returns the configured integer default as text and image returns the configured
        /// string. Any other type returns "0", which MediaFormatUrl turns into a bare path.
        /// </summary>
        public static string GetDefaultMediaFormat(int assetType)
        {

            var client = ServiceLocator.Current.GetInstance<IBriveniaClient>();
            return assetType switch
            {
                GlobalConstants.AssetTypes.Video => client.Configuration.DefaultVideoMediaformat.ToString(),
                GlobalConstants.AssetTypes.Image => client.Configuration.DefaultImageMediaFormat,
                _ => 0.ToString()
            };
        }

        public static string RenderThumbnail(this IBriveniaContent briveniaContent)
        {
            // Renderers are tried in registration order, and the first whose IsSatisfied returns
            // true does the rendering.
            var result = ServiceLocator.Current.GetInstance<IEnumerable<IAssetPreviewRenderer>>().FirstOrDefault(t => t.IsSatisfied(briveniaContent));
            if (result == null)
            {
                // With no matching renderer, a fixed relative image name is returned instead of a
                // URL.
                return "no-image.jpg";
            }
            return result.RenderThumbnail(briveniaContent);
        }

        public static string RenderPreview(this IBriveniaContent briveniaContent)
        {
            // The matching rule is the same as for RenderThumbnail, so both pick the same renderer
            // for a given content item.
            var result = ServiceLocator.Current.GetInstance<IEnumerable<IAssetPreviewRenderer>>().FirstOrDefault(t => t.IsSatisfied(briveniaContent));
            if (result == null)
            {
                return "no-image.jpg";
            }
            return result.RenderPreview(briveniaContent);
        }

        /// <summary>
        /// The URI form is chosen in this order: a URL containing ".aspx?", then the blob scheme,
        /// then the underscore file name that GenerateAssetUrl produces.
        /// </summary>
        public static AssetInfo ExtractAssetInfo(Uri uri, bool addToCache = false)
        {
            try
            {
                AssetInfo assetInfo = new AssetInfo();
                //"~/Img/Images.aspx?AssetID=53227&MediaFormatID=65536&destinationid=63643&AssetType=4&assetoutputident=11&variant=&accesskey=<accesskey>&download=false

                //"~/Img/Images-large-jpg/nr_53227.aspx?AssetID=53227&MediaFormatID=65536&destinationid=63643&AssetType=4&assetoutputident=11&variant=&digest=6874&format=jpg&width=1024&height=576

                //Handle asset
                if (uri.AbsoluteUri.Contains(".aspx?"))
                {
                    // Keys missing from the query leave their property null. The parsed collection
                    // matches names case-insensitively, so "AssetID" finds "assetid".
                    var parameters = HttpUtility.ParseQueryString(uri.Query);
                    assetInfo.AssetId = parameters.Get(AssetInfo.AssetIdKey);
                    assetInfo.MediaFormat = parameters.Get(AssetInfo.MediaFormatKey);
                    assetInfo.AccessKey = parameters.Get(AssetInfo.AccessKeyKey);
                    assetInfo.AssetType = parameters.Get(AssetInfo.AssetTypeKey);
                    assetInfo.Ext = parameters.Get(AssetInfo.ExtensionKey);
                    assetInfo.AssetOutputIdent = parameters.Get(AssetInfo.AssetOutputIdentKey);
                    assetInfo.Destination = parameters.Get(AssetInfo.DestinationKey);

                    // Download is true only when the parameter is present and parses as true. Text
                    // that is not a boolean makes bool.Parse throw, and the catch below wraps
                    // that.
                    assetInfo.Download = !string.IsNullOrEmpty(parameters.Get(AssetInfo.DownloadKey)) &&
                                         bool.Parse(parameters.Get(AssetInfo.DownloadKey));
                }
                else if (uri.Scheme == Blob.UriScheme)
                {
                    // epi.fx.blob://default/c3169ab1-69be-425c-91a6-3dc91890fde3/4-63677-0.png
                    assetInfo.AssetId = ConversionHelper.IdFromGuid(Guid.Parse(uri.Segments[1].TrimEnd('/'))).ToString();

                    // For ".../c3169ab1-.../4-63677-0.png", Segments[1] is the GUID folder with
                    // its trailing '/'. Its first four bytes become the asset id, and Segments[2]
                    // is the file name.
                    string fileName = uri.Segments[2];
                    // 4-63677-0.png
                    string[] fileNamePart = fileName.Split('-');

                    // 4
                    assetInfo.AssetType = fileNamePart[0];

                    // 63677
                    assetInfo.MediaFormat = fileNamePart[1];

                    // 0.png
                    assetInfo.Download = fileNamePart[2][0] == '1';
                    // The first character of "0.png" is the download flag, so Substring(1) leaves
                    // ".png".
                    assetInfo.Ext = fileNamePart[2].Substring(1);
                }
                else
                {
                    // LocalPath excludes the query. Tracing "53227_65536_D_4_P_0_K_False.jpg"
                    // gives id 53227, format 65536, destination D, type 4, ident P, access key K
                    // and download false. Index 5, the fixed "0", is skipped.
                    string fileName = Path.GetFileName(uri.LocalPath);
                    string[] methodPath = fileName.Split('_');
                    assetInfo.AssetId = methodPath[0];
                    assetInfo.MediaFormat = methodPath[1];
                    assetInfo.Destination = methodPath[2];
                    assetInfo.AssetType = methodPath[3];
                    assetInfo.AssetOutputIdent = methodPath[4];
                    assetInfo.AccessKey = methodPath[6];
                    // Any case of "true" is accepted, and anything that does not parse counts as
                    // false.
                    assetInfo.Download = Boolean.TryParse(methodPath[7],out var download) && download;
                    // The extension keeps its dot: ".jpg". A name with no dot gives a start index
                    // of -1, which makes Substring throw.
                    assetInfo.Ext = fileName.Substring(fileName.LastIndexOf('.'));
                }
                // This strips any leftover query text, so ".jpg?v=2" becomes ".jpg".
                if (!string.IsNullOrEmpty(assetInfo.Ext)&&assetInfo.Ext.Contains("?"))
                {
                    assetInfo.Ext = assetInfo.Ext.Split('?')[0];
                }

                if (!string.IsNullOrEmpty(assetInfo.MediaFormat)&&assetInfo.MediaFormat.Contains("?"))
                {
                    assetInfo.MediaFormat = assetInfo.MediaFormat.Split('?')[0];
                }

                // An SVG requested with a media format other than "0" is reported as ".jpg".
                // Format "0" keeps ".svg".
                if (!string.IsNullOrEmpty(assetInfo.Ext) && assetInfo.Ext.Equals(".svg", StringComparison.OrdinalIgnoreCase) &&
                    assetInfo.MediaFormat != "0")
                    assetInfo.Ext = ".jpg";

                return assetInfo;
            }
            catch (Exception e)
            {
                // Every parsing failure, such as a missing segment or a malformed GUID, is
                // rethrown as one exception with the original as its inner exception.
                throw new Exception("ExtractAssetInfo: Provided Uri is invalid. Cannot convert to asset info object.", e);
            }
        }
    }

    /// <summary>
    /// Holds the asset fields read from a URL, all as strings except Download. The static keys name
    /// the query parameters that the ".aspx?" form is read with.
    /// </summary>
    public class AssetInfo
    {
        /// <summary>
        /// MediaFormatUrl also writes this key for numeric formats, so the query URLs it produces
        /// can be read back by ExtractAssetInfo.
        /// </summary>
        public static string MediaFormatKey = "mediaformatid";
        public static string ExtensionKey = "extension";
        public static string AssetIdKey = "assetid";
        public static string AccessKeyKey = "accesskey";
        public static string AssetTypeKey = "assettype";
        public static string DestinationKey = "destinationid";
        public static string DownloadKey = "download";
        public static string AssetOutputIdentKey = "assetoutputident";

        public string AssetId { get; set; }
        public string Ext { get; set; }

        public string MediaFormat { get; set; }

        public string AssetType { get; set; }

        public string AccessKey { get; set; }

        public string AssetOutputIdent { get; set; }

        public string Destination { get; set; }

        public bool Download { get; set; }

        /// <summary>
        /// Combines the id and format, for example "53227-65536". Null parts render as empty text.
        /// </summary>
        public string GetMapId()
        {
            return this.AssetId + "-" + this.MediaFormat;
        }
    }


}
