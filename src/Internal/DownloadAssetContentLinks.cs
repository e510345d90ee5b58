/*
 * Pairs an asset reference with the reference of its parent folder, both set through the
 * constructor and changeable afterwards.
 */
using EPiServer.Core;

namespace Brivenia.Optimizely
{
    public class DownloadAssetContentLinks
    {
        public DownloadAssetContentLinks(ContentReference assetContentLink, ContentReference parentContentLink)
        {
            this.AssetContentLink = assetContentLink;
            this.ParentContentLink = parentContentLink;
        }

        public ContentReference AssetContentLink { get; set; }

        public ContentReference ParentContentLink { get; set; }
    }
}
