/*
 * REST store "translation" for the edit interface. It returns either a single UI translation for a
 * given resource key, or a fixed set of asset-info captions keyed by short names. Both methods
 * read the UI culture translations from LocalizationService.
 */
using System.Collections.Generic;
using Brivenia.Optimizely.Extensions;
using Brivenia.Optimizely.Models;
using Brivenia.Optimizely.Models.Media;
using EPiServer;
using EPiServer.Framework.Localization;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.Services.Rest;
using EPiServer.Web;
using Microsoft.AspNetCore.Mvc;
namespace Brivenia.Optimizely.Controllers.Rest
{
    [RestStore("translation")]
    public class TranslationStore : RestControllerBase
    {
        private readonly LocalizationService _localizationService;

        public TranslationStore(LocalizationService localizationService)
        {
            _localizationService = localizationService;
        }
        
        public RestResult GetTranslationsOnDemand(string key)
        {
            // The key is passed straight through as a resource path, and the translated string is
            // wrapped as a REST result.
            return Rest(_localizationService.UITranslate(key));
        }

        public RestResult GetTranslationsAssetInfo()
        {
            // The dictionary keys are fixed short names, and each value is the UI translation of
            // its resource path. Adding a caption means adding a key here and a matching resource
            // entry.
            var translations = new Dictionary<string, string> 
            { 
                    { "title", _localizationService.UITranslate("/brivenia/generalcaptions/assetinfo") },
                    { "assetType", _localizationService.UITranslate("/brivenia/generalcaptions/assettype") },
                    { "keywords", _localizationService.UITranslate("/brivenia/generalcaptions/keywords") },
                    { "size", _localizationService.UITranslate("/brivenia/generalcaptions/size") },
                    { "cropName", _localizationService.UITranslate("/brivenia/generalcaptions/cropname") },
                    { "width", _localizationService.UITranslate("/brivenia/generalcaptions/width") },
                    { "height", _localizationService.UITranslate("/brivenia/generalcaptions/height") },
                    { "mediaManagerUrl", _localizationService.UITranslate("/brivenia/generalcaptions/mediamanagerurl") },
            };
            return Rest(translations);
        }
    }
}
