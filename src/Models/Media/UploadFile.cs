/*
 * A media content type for generic Brivenia files, kept out of the edit-mode create list. It
 * carries the same source ids, descriptive fields, blobs and image metadata as the image and video
 * types, but with no display, editing or metafield attributes. It adds an upload id, colour space,
 * EXIF software and download source. Its blob container is named the same way, from brivenia and
 * ContentGuid.
 */
using System;
using System.Collections.Generic;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using EPiServer.Framework.Blobs;

namespace Brivenia.Optimizely.Models.Media
{
    [ContentType(
        DisplayName = "[Brivenia] Upload File",
        GUID = "dc827aae-f869-4874-98ed-4a2b38f2d7ac",
        Description = "",
        AvailableInEditMode = false)]
    public class UploadFile : MediaData, IBriveniaContent
    {

        /// <summary>
        /// Held as a string, unlike the integer ItemId and AssetId.
        /// </summary>
        public virtual string UploadItemId { get; set; }
        public override Uri BinaryDataContainer => Blob.GetContainerIdentifier("brivenia", ContentGuid);

        public virtual string Description { get; set; }

        public virtual int ItemId { get; set; }

        public virtual int AssetId { get; set; }

        public virtual int AssetType { get; set; }

        public virtual string AssetTypeName { get; set; }


        /// <summary>
        /// Lacks the AllowedTypes restriction that the image type puts on folders, so any content
        /// reference can be stored.
        /// </summary>
        public virtual IList<ContentReference> Folders { get; set; }

        public virtual int AssetSize { get; set; }

        public virtual string MMUrl { get; set; }


        public virtual string Title { get; set; }

        public virtual IList<string> Keywords { get; set; }

        public virtual Blob Preview { get; set; }
        public virtual Blob Source { get; set; }
        public virtual DateTime LastPublished { get; set; }

        /// <summary>
        /// Stored as a content reference, while DigiAsset holds the parent as an integer asset id.
        /// </summary>
        public virtual ContentReference ParentImage { get; set; }

        public virtual int ImageWidth { get; set; }

        public virtual int ImageHeight { get; set; }

        public virtual string CropName { get; set; }

        public virtual string SourceColorSpace { get; set; }

        public virtual string ExifSoftware { get; set; }
        public virtual string DownloadSource { get; set; }
    }
}
