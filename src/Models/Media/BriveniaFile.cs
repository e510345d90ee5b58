/*
 * Defines a media content type whose fields mirror an asset's ids, size and address. Its editable
 * title, description, keywords and folders each carry a metafield name and GUID.
 */
using Brivenia.Optimizely.Attributes;
using EPiServer.Framework.Blobs;
using EPiServer.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using EPiServer.DataAnnotations;
using EPiServer.DataAbstraction;
using EPiServer.Web;

namespace Brivenia.Optimizely.Models.Media;

    /// <summary>
    /// AvailableInEditMode false keeps editors from creating this type directly in edit mode.
    /// </summary>
    [ContentType(DisplayName = "Brivenia File", GUID = "a4ca5288-35ce-4ee5-b094-72f76ca8e06b", Description = "", AvailableInEditMode = false)]
    public class BriveniaFile : MediaData, IBriveniaDocument
    {
        /// <summary>
        /// Editable(false) fields here are read-only in the UI and sit in the Brivenia group,
        /// sorted by Order 5, 10, 15, 20, 30, 50 rather than source order.
        /// </summary>
        [Editable(false)]
        [Display(Name = "Brivenia Item ID", GroupName = "Brivenia", Order = 5)]
        public virtual int ItemId { get; set; }

        [Editable(false)]
        [Display(Name = "Brivenia Asset ID", GroupName = "Brivenia", Order = 10)]
        public virtual int AssetId { get; set; }

        [Editable(false)]
        [Display(Name = "Brivenia Asset Type ID", GroupName = "Brivenia", Order = 20)]
        public virtual int AssetType { get; set; }

        [Editable(false)]
        [Display(Name = "Brivenia Asset Type Name", GroupName = "Brivenia", Order = 30)]
        public virtual string AssetTypeName { get; set; }

        [Editable(false)]
        [Display(Name = "Original Asset Size", GroupName = "Brivenia", Order = 15)]
        public virtual int AssetSize { get; set; }

        [Editable(false)]
        [Display(Name = "Media Manager Url", GroupName = "Brivenia", Order = 50)]
        public virtual string MMUrl { get; set; }

        /// <summary>
        /// AllowedTypes limits picks to ContentFolder references.
        /// </summary>
        [Display(Name = "Folders", GroupName = SystemTabNames.Content, Order = 50)]
        [BriveniaMetafield("Media_Manager_menu", "BF0AD1A6-984A-494E-A227-9D70C6A864F9")]
        [AllowedTypes(AllowedTypes = new[] { typeof(ContentFolder) })]
        public virtual IList<ContentReference> Folders { get; set; }

        /// <summary>
        /// CultureSpecific lets Title, Description and Keywords differ per language version.
        /// </summary>
        [Display(Name = "Title", GroupName = SystemTabNames.Content, Order = 10)]
        [BriveniaMetafield("name", "5EB3EEFC-A043-410F-89B0-29ED3EF37078")]
        [CultureSpecific]
        public virtual string Title { get; set; }

        [UIHint(UIHint.Textarea)]
        [CultureSpecific]
        [Display(Name = "Description", GroupName = SystemTabNames.Content, Order = 10)]
        [BriveniaMetafield("Description", "C8BB4AF3-1598-4EA4-8D7A-98D54EEAD977")]
        public virtual string Description { get; set; }

        [CultureSpecific]
        [Display(Name = "Keywords", GroupName = SystemTabNames.Content, Order = 20)]
        [BriveniaMetafield("Keywords", "6AFE78B7-3F24-49F3-BF95-24890EA62696")]
        [UIHint("StringsCollection")]
        public virtual IList<string> Keywords { get; set; }

        /// <summary>
        /// ScaffoldColumn(false) hides the Preview and Source blobs from the editing UI.
        /// </summary>
        [ScaffoldColumn(false)]
        public virtual Blob Preview { get; set; }

        [ScaffoldColumn(false)]
        public virtual Blob Source { get; set; }


        /// <summary>
        /// Overridden only to attach the descriptor, which has the platform pregenerate a 48 by 48
        /// thumbnail.
        /// </summary>
        [ImageDescriptor(Width = 48, Height = 48, Pregenerated = true)]
        public override Blob Thumbnail
        {
            get => base.Thumbnail;
            set => base.Thumbnail = value;
        }
        
        /// <summary>
        /// Stores this file's blobs in a container keyed by ContentGuid under the brivenia name
        /// instead of the default container.
        /// </summary>
        public override Uri BinaryDataContainer => Blob.GetContainerIdentifier("brivenia", ContentGuid);
    }
