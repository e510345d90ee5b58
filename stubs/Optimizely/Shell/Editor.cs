// Stand-in for Optimizely CMS 12 (EPiServer.Editor): the edit-UI link of a content item.
using EPiServer.Core;

namespace EPiServer.Editor
{
    public static class PageEditing
    {
        public static string GetEditUrl(ContentReference contentLink) => "/episerver/cms/#context=epi.cms.contentdata:///" + contentLink;
    }
}
