/*
 * Converts media assets to URL segments and back. GetUrlSegment writes
 * "{id}-{language}[-{name}]{extension}". GetAssetPropertiesFromUrlSegment splits a segment on '-'
 * (or on '.' when there is no dash) to read back the asset id and an optional language. For
 * example, "42-en-red-car" gives ["42","en","red","car"], which is id 42 and language "en" if
 * CultureHelper accepts it. A segment with neither separator, or with a non-numeric first part,
 * gives id -1.
 */
using EPiServer.ServiceLocation;
using EPiServer.Web;
using Brivenia.Optimizely;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Brivenia.Optimizely.BlobHandling;
using Brivenia.Optimizely.Helpers.Internal;
using Brivenia.Optimizely.Models.Internal;

namespace Brivenia.Optimizely
{
    [ServiceConfiguration(ServiceType = typeof(IMediaUrlSegmentProvider), Lifecycle = ServiceInstanceScope.Transient)]
    public class MediaUrlSegmentProvider : IMediaUrlSegmentProvider
    {
        protected IUrlSegmentGenerator _segmentgenerator { get; set; }

        public MediaUrlSegmentProvider(IUrlSegmentGenerator SegmentGenerator)
        {
            _segmentgenerator = SegmentGenerator;
        }

        public virtual AssetProperties GetAssetPropertiesFromUrlSegment(string segment, string? defaultLanguage)
        {
            var assetId = -1;
            var language = defaultLanguage;
            var assetProperties = new List<string>();

            // When the segment has a dash, dots are never split on.
            if (segment.Contains('-'))
            {
                assetProperties = SplitSegmentString(segment, '-');
            }
            else if (segment.Contains('.')) // Fallback for cases when the url contains a dot instead
            {
                assetProperties = SplitSegmentString(segment, '.');
            }

            if (assetProperties.Count > 0)
            {
                // First input will always be the asset ID
                if (!int.TryParse(assetProperties[0], out assetId)) assetId = -1;

                // This is a fail safe for cases where someone has done something to the request
                if (assetProperties.Count > 1)
                {
                    // If the second input is instead a culture we want to set that as the culture to render
                    if (CultureHelper.IsValidLanguageName(assetProperties[1]))
                    {
                        language = assetProperties[1];
                    }
                }
            }

            return new AssetProperties(assetId, language!);
        }

        public virtual string GetUrlSegment(DigiAsset asset, CultureInfo culture)
        {
            // When the generator gives an empty result, the name and its leading dash are left out
            // of the segment.
            var formattedName = _segmentgenerator.Create(asset.Name);

            return $"{asset.AssetId}-{culture.TwoLetterISOLanguageName}" +
                   $"{(string.IsNullOrEmpty(formattedName) ? string.Empty : "-" + formattedName)}" +
                   $"{asset.GetExtension()}";
        }
        
        private List<string> SplitSegmentString(string segment, char separator)
        {
            return segment.Split(separator).ToList();
        }
    }

    public class AssetProperties
    {
        public AssetProperties(int assetId, string twoLetterISOLanguageName)
        {
            AssetId = assetId;
            // A null language gives a null SelectedLanguage. A name CultureInfo does not know
            // throws CultureNotFoundException, and the default language passed in is not checked
            // first.
            SelectedLanguage = twoLetterISOLanguageName != null ? new CultureInfo(twoLetterISOLanguageName) : null;
        }

        public int AssetId { get; }
        public CultureInfo SelectedLanguage { get; }
    }
}
