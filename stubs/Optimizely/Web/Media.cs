// Stand-in for Optimizely CMS 12 (EPiServer.Web): render templates, the blob HTTP handler streaming routed media, UI hints.
using System.IO;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;

namespace EPiServer.Web
{
    /// <summary>Marks a template (here: a blob handler) for content of type T.</summary>
    public interface IRenderTemplate<in T> { }

    /// <summary>Streams the blob of the routed media content (its BinaryData unless GetBlob says otherwise).</summary>
    public class BlobHttpHandler
    {
        private static readonly FileExtensionContentTypeProvider ContentTypes = new FileExtensionContentTypeProvider();

        protected virtual Blob GetBlob(HttpContext httpContext) =>
            (httpContext.Features.Get<IContentRouteFeature>()?.RoutedContentData?.Content as IBinaryStorable)?.BinaryData;

        public virtual async Task ProcessRequestAsync(HttpContext httpContext)
        {
            var blob = GetBlob(httpContext);
            Stream stream = null;
            try { stream = blob?.OpenRead(); }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
            if (stream == null)
            {
                httpContext.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            await using (stream)
            {
                if (string.IsNullOrEmpty(httpContext.Response.ContentType))
                    httpContext.Response.ContentType = ContentTypes.TryGetContentType(blob.ID.AbsolutePath, out var type) ? type : "application/octet-stream";
                await stream.CopyToAsync(httpContext.Response.Body);
            }
        }
    }

    public static class UIHint
    {
        public const string Image = "image";
        public const string Textarea = "textarea";
    }
}

namespace EPiServer.DataAbstraction
{
    public static class SystemTabNames
    {
        public const string Content = "Information";
    }
}
