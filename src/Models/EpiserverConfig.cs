/*
 * Extends the base configuration with a language, crop definitions, editor qualities, media
 * formats, metafields, user groups and sort fields. It also lists asset types built from an enum.
 */
using Brivenia.Metadata.ResponseModels;
using Brivenia.Models;
using Brivenia.Optimizely.Constants;
using Brivenia.Optimizely.Constants.Enums;
using System.Collections.Generic;
using System.Linq;


namespace Brivenia.Optimizely.Models;

public class EpiserverConfig : Config
{
        public int LanguageId { get; set; }
        public int CropNameMetafieldId { get; set; }
        public string DefaultLanguage { get; set; }
        public List<Crop> Crops { get; set; }

        public List<int> EditorQualities { get; set; }

        public List<MediaFormat> Formats { get; set; }

        /// <summary>
        /// Turns each FilterAssetType value into a definition whose name is the enum name and whose
        /// id holds the same number cast to AssetType.
        /// </summary>
        private static List<AssetTypeDefinition> FetchAssetTypeEnumValues()
        {
            List<AssetTypeDefinition> assetTypes = new List<AssetTypeDefinition>();
            var enumValues = typeof(FilterAssetType).GetEnumValues();
            foreach (var value in enumValues)
            {
                string name = System.Enum.GetName(typeof(FilterAssetType), value);
                assetTypes.Add(new AssetTypeDefinition
                {
                    Name = name,
                    Id = (AssetType) value
                });
            }

            return assetTypes;
        }

        /// <summary>
        /// Each new instance keeps only ids below 100: a value 5 is kept, 150 dropped. A setter can
        /// still replace the list.
        /// </summary>
        public List<AssetTypeDefinition> AssetTypes { get; set; } = FetchAssetTypeEnumValues().Where(o => (int) o.Id < 100).ToList();

        public List<MetaFieldResponse> MetaFieldItems { get; set; }

        public List<string> EpiServerUserGroups { get; set; }

        public Dictionary<string, string> SortFields { get; set; }
    }
