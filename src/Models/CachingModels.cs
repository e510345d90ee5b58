/*
 * Parses cache keys built by ToCacheKey back into their parts, and defines a struct that pairs an
 * asset id with an item id and an asset type.
 */
namespace Brivenia.Optimizely.Extensions
{
    public class CacheKeyStructure
    {
        public CacheKeyStructure(string cachedKey)
        {
            if (string.IsNullOrWhiteSpace(cachedKey)) return;

            // This key is on the form contentKey_AssetId_ProviderName_LanguageId_AdditionalKey
            var parts = cachedKey.Split('_');
            // Example: "folder_12_DIGI_3_x" gives AssetId 12, ProviderName DIGI, LanguageId 3 and
            // AdditionalKey x. A key with fewer than five parts leaves the defaults, and an
            // additional key that contains underscores keeps only its first segment.
            if (parts.Length >= 5)
            {
                AssetId = int.Parse(parts[1]);
                ProviderName = parts[2];
                LanguageId = int.Parse(parts[3]);
                AdditionalKey = parts[4];
            }
        }
        public int AssetId { get; set; }
        public string ProviderName { get; set; }
        public int LanguageId { get; set; }
        public string AdditionalKey { get; set; }

    }

    public struct AssetIdAndType
    {
        public int AssetId { get; set; }
        public int ItemId { get; set; }
        public int AssetType { get; set; }
    }
}
