// Stand-in for Optimizely CMS 12 (EPiServer.Web.Routing): URL resolving (media under /globalassets/ from route segments) and the routed content.
using System.Collections.Generic;
using System.Linq;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Web.Routing.Matching;
using Microsoft.AspNetCore.Http;

namespace EPiServer.Web.Routing
{
    public class VirtualPathArguments
    {
        public ContextMode ContextMode { get; set; }
        public bool ForceAbsolute { get; set; }
    }

    public interface IUrlResolver
    {
        string GetUrl(ContentReference contentLink, string language, VirtualPathArguments virtualPathArguments);
    }

    public abstract class UrlResolver : IUrlResolver
    {
        public static UrlResolver Current => ServiceLocator.Current.GetInstance<UrlResolver>();
        public string GetUrl(ContentReference contentLink) => GetUrl(contentLink, null, null);
        public string GetUrl(ContentReference contentLink, string language) => GetUrl(contentLink, language, null);
        public abstract string GetUrl(ContentReference contentLink, string language, VirtualPathArguments virtualPathArguments);
    }

    /// <summary>The path of route segments up to the global assets folder ("/globalassets/...") or the start page ("/..."); provider content hangs under its provider's entry point.</summary>
    public class DefaultUrlResolver : UrlResolver
    {
        private readonly IContentLoader _loader;
        private readonly IContentProviderManager _providers;

        public DefaultUrlResolver(IContentLoader loader, IContentProviderManager providers) { _loader = loader; _providers = providers; }

        public override string GetUrl(ContentReference contentLink, string language, VirtualPathArguments virtualPathArguments)
        {
            if (ContentReference.IsNullOrEmpty(contentLink)) return null;
            var selector = language != null ? new LanguageSelector(language) : null;
            var segments = new List<string>();
            var link = contentLink;
            var isMedia = false;
            for (var depth = 0; depth < 64; depth++)
            {
                // This stub reads the one static SiteDefinition.Current for every link, whereas
                // Optimizely resolves the site that owns the content, so on multi-site setups
                // roots and hosts can differ.
                var site = SiteDefinition.Current;
                if (link.CompareToIgnoreWorkID(site.GlobalAssetsRoot)) { segments.Add("globalassets"); break; }
                if (link.CompareToIgnoreWorkID(site.StartPage)) break;
                if (!_loader.TryGet(link, selector, out IContent content) || content is not IRoutable routable || string.IsNullOrEmpty(routable.RouteSegment)) return null;
                if (depth == 0) isMedia = content is IContentMedia;
                segments.Add(routable.RouteSegment);
                link = link.ProviderName != null ? _providers.GetProvider(link.ProviderName)?.EntryPoint : content.ParentLink;
                if (ContentReference.IsNullOrEmpty(link)) return null;
            }
            segments.Reverse();
            var path = "/" + string.Join("/", segments) + (isMedia || segments.Count == 0 ? "" : "/");
            return virtualPathArguments?.ForceAbsolute == true ? SiteDefinition.Current.SiteUrl.GetLeftPart(System.UriPartial.Authority) + path : path;
        }
    }

    public interface IContentRouteFeature
    {
        RoutedContentData RoutedContentData { get; }
    }

    public class ContentRouteFeature : IContentRouteFeature
    {
        public ContentRouteFeature(RoutedContentData routedContentData) { RoutedContentData = routedContentData; }
        public RoutedContentData RoutedContentData { get; }
    }

    public interface IContentRouteHelper
    {
        IContent Content { get; }
    }

    public class ContentRouteHelper : IContentRouteHelper
    {
        private readonly IHttpContextAccessor _httpContextAccessor;
        public ContentRouteHelper(IHttpContextAccessor httpContextAccessor) { _httpContextAccessor = httpContextAccessor; }
        public IContent Content => _httpContextAccessor.HttpContext?.Features.Get<IContentRouteFeature>()?.RoutedContentData?.Content;
    }
}

namespace EPiServer.Web.Routing.Matching
{
    public class RoutedContentData
    {
        public IContent Content { get; set; }
        public string RemainingPath { get; set; }
    }
}
