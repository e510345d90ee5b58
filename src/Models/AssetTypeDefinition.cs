/*
 * Pairs an asset type value with its enum name.
 */
using Brivenia.Optimizely.Constants.Enums;

namespace Brivenia.Optimizely.Models;

public class AssetTypeDefinition
    {
        public string Name { get; set; }
        public AssetType Id { get; set; }
    }
