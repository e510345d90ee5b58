/*
 * Chooses which blob of the routed DAM asset a request gets, and hands the request back to the
 * CMS's own blob handling when the routed content is not a DAM asset. The checks run in a fixed
 * order, so the first one that matches wins: download, then media format, then a Blob property
 * named by the rest of the route path, then BinaryData. For example, a download request that also
 * carries ?mediaformatid=5 still gets Source.
 */
using System.Reflection;
using Brivenia.Optimizely.Extensions;
using Brivenia.Optimizely.Helpers;
using Brivenia.Optimizely.Models;
using Brivenia.Optimizely.Models.Media;
using EPiServer.Framework.Blobs;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Http;

namespace Brivenia.Optimizely.BlobHandling
{
    /// <summary>
    /// Serves the blob of a routed Brivenia asset that the request names: the download Source ("/download"),
    /// a media format (?mediaformatid=n), a Blob property by name ("/Thumbnail", "/Preview", ...), else BinaryData.
    /// </summary>
    public class BriveniaBlobHttpHandler : BlobHttpHandler, IRenderTemplate<IBriveniaContent>
    {
        private Injected<IBlobFactory> BlobFactory { get; set; }
        private Injected<IBriveniaClient> Client { get; set; }

        protected override Blob GetBlob(HttpContext httpContext)
        {
            if (BriveniaBlob.GetCurrentContent() is not IBriveniaContent content)
            {
                return base.GetBlob(httpContext);
            }

            if (httpContext.IsDownloadingRequest())
            {
                return content.Source ?? content.BinaryData;
            }

            string mediaFormat = httpContext.Request.Query[AssetInfo.MediaFormatKey];
            if (!string.IsNullOrEmpty(mediaFormat) && content.BinaryData != null)
            {
                // The blob for a format is derived from BinaryData's id. The asset id, type and
                // extension are read back from that id, and a DAM url is generated for the
                // requested format. That url becomes a brivenia blob id, cached and not marked as
                // a download, which the blob factory resolves through BriveniaBlobProvider.
                AssetInfo info = BriveniaUrlHelper.ExtractAssetInfo(content.BinaryData.ID);
                string url = Client.Service.GenerateAssetUrl(info.AssetId, info.AssetType, mediaFormat, info.Ext);
                return BlobFactory.Service.GetBlob(BriveniaBlobProvider.GenerateBlobId(url, true, false));
            }

            // A route ending in "/preview" matches the Preview property because the lookup ignores
            // case. A missing property, a property that is not a Blob, or one whose value is null
            // all fall through to BinaryData.
            string remainingPath = httpContext.Features.Get<IContentRouteFeature>()?.RoutedContentData?.RemainingPath?.Trim('/');
            if (!string.IsNullOrEmpty(remainingPath)
                && content.GetType().GetProperty(remainingPath, BindingFlags.Instance | BindingFlags.Public | BindingFlags.IgnoreCase)?.GetValue(content) is Blob blob)
            {
                return blob;
            }

            return content.BinaryData;
        }
    }
}
