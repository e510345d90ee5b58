using System.Globalization;
using Brivenia.Optimizely.Models.Internal;

namespace Brivenia.Optimizely
{
    /// <summary>
    /// Builds an asset's URL segment and reads the asset back from it.
    /// </summary>
    public interface IMediaUrlSegmentProvider
    {
        /// <summary>
        /// defaultLanguage is nullable, so a missing default language must be handled.
        /// </summary>
        AssetProperties GetAssetPropertiesFromUrlSegment(string segment, string? defaultLanguage);

        string GetUrlSegment(DigiAsset asset, CultureInfo culture);
    }
}
