/*
 * Asset data bound with System.Text.Json, unlike the Newtonsoft-based models beside it. DigiAsset
 * carries ids, descriptive text, dates, image dimensions, folder ids and keywords. It also holds a
 * list of SecurityItem access entries. JSON members with no matching property are kept in
 * OverflowData, so they are not lost.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Brivenia.Optimizely.Models.Internal
{
    public class DigiAsset
    {
        public int ItemId { get; set; }

        public int AssetId { get; set; }

        public int AssetType { get; set; }

        public string Name { get; set; }

        public string ImportedBy { get; set; }

        public string Description { get; set; }

        /// <summary>
        /// Bound by this explicit name because the JSON key has an underscore, while the other
        /// properties use the serializer's naming options.
        /// </summary>
        [JsonPropertyName("Crop_name")]
        public string CropName { get; set; }

        public DateTime ImportDate { get; set; }

        public string DownloadSource { get; set; }

        /// <summary>
        /// Kept as a plain integer id that ties a crop to the asset it came from.
        /// </summary>
        public int ParentAssetId { get; set; }

        public List<int> Folders { get; set; }

        public List<string> Keywords { get; set; }

        public DateTime LastPublished { get; set; }

        public int ImageWidth { get; set; }

        public int ImageHeight { get; set; }

        public int FileSize { get; set; }

        public string Thumb { get; set; }

        public string ImagePreview { get; set; }

        public List<SecurityItem> Security { get; set; }

        //Overflow capabilities for additional data
        [JsonExtensionData]
        public Dictionary<string, JsonElement> OverflowData { get; set; }
    }

    /// <summary>
    /// One access entry that says whether the named accessor, given by type and GUID string, may
    /// read or write the asset.
    /// </summary>
    public class SecurityItem
    {
        public int AccessorItemType { get; set; }

        public bool ReadAccess { get; set; }

        public bool WriteAccess { get; set; }

        public string AccessorName { get; set; }

        public string AccessorItemGuid { get; set; }
    }
}
