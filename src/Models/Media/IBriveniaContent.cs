/*
 * Adds the DAM asset's identity, descriptive fields and extra blobs to the CMS's media, routing,
 * versioning, change-tracking, security and read-only contracts, so an asset can be stored, routed
 * and served as media. BriveniaBlobHttpHandler serves Source for downloads and falls back to
 * BinaryData when Source is null.
 */
using System.Collections.Generic;
using EPiServer.Core;
using EPiServer.Data.Entity;
using EPiServer.Framework.Blobs;
using EPiServer.Security;
using EPiServer.Web.Routing;

namespace Brivenia.Optimizely.Models.Media
{
    /// <summary>
    /// A DAM asset as CMS media content.
    /// </summary>
    public interface IBriveniaContent : IContentMedia, IRoutable, IVersionable, IChangeTrackable, IContentSecurable, IReadOnly
    {
        int ItemId { get; set; }

        int AssetId { get; set; }

        int AssetType { get; set; }

        string AssetTypeName { get; set; }

        int AssetSize { get; set; }

        string MMUrl { get; set; }

        IList<ContentReference> Folders { get; set; }

        string Title { get; set; }

        string Description { get; set; }

        IList<string> Keywords { get; set; }

        Blob Preview { get; set; }

        Blob Source { get; set; }
    }
}
