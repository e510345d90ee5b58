/*
 * An Optimizely image content type for assets synced from Brivenia, kept out of the edit-mode
 * create list. Read-only properties under the Brivenia and Image Details tabs hold the source ids,
 * type, size, dimensions and crop link. Properties in the Information tab each carry a
 * BriveniaMetafield pair of a field name and a GUID. The thumbnail gets a generated 48 by 48
 * rendition. Binary data sits in a blob container named from the brivenia string and the item's
 * ContentGuid.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using EPiServer.Framework.Blobs;
using EPiServer.Web;
using Brivenia.Optimizely.Attributes;

namespace Brivenia.Optimizely.Models.Media
{
    /// <summary>
    /// The GUID identifies this content type in the database, so changing it makes Optimizely treat
    /// the class as a new type.
    /// </summary>
    [ContentType(
        DisplayName = "Brivenia Image",
        GUID = "e1df4cb3-934d-4c1a-b173-923c5e2dc77b",
        Description = "",
        AvailableInEditMode = false)]
    public class Image : ImageData, IBriveniaImage
    {
        #region SYSTEM GROUP
        /// <summary>
        /// Editable(false) shows the synced value to editors but stops them changing it.
        /// </summary>
        [Editable(false)]
        [Display(
            Name = "Brivenia Item ID",
            GroupName = "Brivenia",
            Order = 5)]
        public virtual int ItemId { get; set; }

        [Editable(false)]
        [Display(
            Name = "Brivenia Asset ID",
            GroupName = "Brivenia",
            Order = 10)]
        public virtual int AssetId { get; set; }

        [Editable(false)]
        [Display(
            Name = "Brivenia Asset Type ID",
            GroupName = "Brivenia",
            Order = 20)]
        public virtual int AssetType { get; set; }

        [Editable(false)]
        [Display(
            Name = "Brivenia Asset Type Name",
            GroupName = "Brivenia",
            Order = 30)]
        public virtual string AssetTypeName { get; set; }

        /// <summary>
        /// Holds the asset's address in the media manager as plain text.
        /// </summary>
        [Editable(false)]
        [Display(
            Name = "Media Manager Url",
            GroupName = "Brivenia",
            Order = 50)]
        public virtual string MMUrl { get; set; }

        #endregion
        #region Image Group

        [Editable(false)]
        [Display(
            Name = "Image Width",
            GroupName = "Image Details",
            Order = 5)]
        public virtual int ImageWidth { get; set; }

        [Editable(false)]
        [Display(
            Name = "Image Height",
            GroupName = "Image Details",
            Order = 10)]
        public virtual int ImageHeight { get; set; }

        /// <summary>
        /// Size and dimensions are int values, so a size above Int32.MaxValue cannot be stored.
        /// </summary>
        [Editable(false)]
        [Display(
            Name = "Original Asset Size",
            GroupName = "Image Details",
            Order = 15)]
        public virtual int AssetSize { get; set; }

        [Editable(false)]
        [Display(
            Name = "Crop Name",
            GroupName = "Image Details",
            Order = 20)]
        public virtual string CropName { get; set; }

        /// <summary>
        /// Links a crop to the image it was cut from, and UIHint.Image shows that link as an image.
        /// </summary>
        [UIHint(UIHint.Image)]
        [Editable(false)]
        [Display(
            Name = "Crop Parent",
            GroupName = "Image Details",
            Order = 30)]
        public virtual ContentReference ParentImage { get; set; }

        #endregion
        #region Info Group
        /// <summary>
        /// AllowedTypes limits the references to ContentFolder items, and the metafield pair ties
        /// the list to the named Brivenia menu field.
        /// </summary>
        [Display(
            Name = "Folders",
            GroupName = "Information",
            Order = 50)]
        [BriveniaMetafield("Media_Manager_menu", "BF0AD1A6-984A-494E-A227-9D70C6A864F9")]
        [AllowedTypes(AllowedTypes = new[] { typeof(ContentFolder) })]
        public virtual IList<ContentReference> Folders { get; set; }

        /// <summary>
        /// CultureSpecific lets Title, Description and Keywords differ per language, while the ids
        /// and dimensions are shared by all languages.
        /// </summary>
        [CultureSpecific]
        [Display(
            Name = "Title",
            GroupName = "Information",
            Order = 10)]
        [BriveniaMetafield("name", "5EB3EEFC-A043-410F-89B0-29ED3EF37078")]
        public virtual string Title { get; set; }

        [UIHint(UIHint.Textarea)]
        [CultureSpecific]
        [Display(
            Name = "Description",
            GroupName = "Information",
            Order = 10)]
        [BriveniaMetafield("Description", "C8BB4AF3-1598-4EA4-8D7A-98D54EEAD977")]
        public virtual string Description { get; set; }


        /// <summary>
        /// Edited through whatever editor is registered for the StringsCollection UI hint.
        /// </summary>
        [CultureSpecific]
        [Display(
            Name = "Keywords",
            GroupName = "Information",
            Order = 20)]
        [BriveniaMetafield("Keywords", "6AFE78B7-3F24-49F3-BF95-24890EA62696")]
        [UIHint("StringsCollection")]
        public virtual IList<string> Keywords { get; set; }
        #endregion

        #region Custom Fields
        /// <summary>
        /// The override exists only to attach ImageDescriptor, which has a 48 by 48 thumbnail
        /// generated when the blob is saved instead of on first request.
        /// </summary>
        [ImageDescriptor(Width = 48, Height = 48, Pregenerated = true)]
        public override Blob Thumbnail
        {
            get => base.Thumbnail;
            set => base.Thumbnail = value;
        }

        /// <summary>
        /// ScaffoldColumn(false) keeps these blobs and the date out of the editing form.
        /// </summary>
        [ScaffoldColumn(false)]
        public virtual Blob Preview { get; set; }
        [ScaffoldColumn(false)]
        public virtual Blob Source { get; set; }
        [ScaffoldColumn(false)]
        public virtual DateTime LastPublished { get; set; }
        #endregion

        /// <summary>
        /// Putting the blobs in a container named from ContentGuid keeps all of one item's files
        /// together, so they can be found from its GUID alone.
        /// </summary>
        public override Uri BinaryDataContainer => Blob.GetContainerIdentifier("brivenia", ContentGuid);
    }
}
