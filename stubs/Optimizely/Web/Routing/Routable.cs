// Stand-in for Optimizely CMS 12 (EPiServer.Web.Routing): content with a route segment.
namespace EPiServer.Web.Routing
{
    public interface IRoutable
    {
        string RouteSegment { get; set; }
    }
}
