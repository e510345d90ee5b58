/*
 * Adds a media format selector plugin to the TinyMCE editor settings. The plugin script and its
 * icon are resolved as client resources of the Brivenia module. The selectable formats are limited
 * to image formats that the remote configuration also allows in the editor, and the settings come
 * back untouched when no media formats are configured.
 */
using System;
using System.Linq;
using Brivenia.Optimizely.Constants;
using Brivenia.Optimizely.Models;
using EPiServer.Cms.TinyMce.Core;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Shell;

namespace Brivenia.Optimizely.TinyMce
{
    public static class TinyMceSettingsExtensions
    {
        /// <summary>
        /// This overload takes the client from the service locator and passes everything on to the
        /// overload below.
        /// </summary>
        public static TinyMceSettings AddBriveniaMediaFormatSelector(this TinyMceSettings tinySettings)
        {
            var locator = ServiceLocator.Current;
            var client = locator.GetInstance<IBriveniaClient>();
            return AddBriveniaMediaFormatSelector(tinySettings, locator, client);
        }

        public static TinyMceSettings AddBriveniaMediaFormatSelector(
            this TinyMceSettings tinySettings,
            IServiceProvider locator,
            IBriveniaClient client)
        {
            const string resourceName = "Scripts/tinymce/MediaFormatSelector.js";
            var resourcePath = Paths.ToClientResource("Brivenia", $"ClientResources/{resourceName}");
            var iconUrl = Paths.ToClientResource("Brivenia", "ClientResources/Styles/Images/asset-browser.png");

            if (client.Configuration.MediaFormats == null)
            {
                return tinySettings;
            }

            // Keeps the formats usable for images, then only those whose id appears in the editor
            // qualities of the remote configuration.
            var mediaFormats = client.Configuration.MediaFormats.Where(f => f.AssetTypeIds.Contains(GlobalConstants.AssetTypes.Image)).ToList();
            var filteredMediaFormats = mediaFormats
                .Where(imageMediaFormat => client.Configuration.RemoteConfig!.EditorQualities.Contains(imageMediaFormat.MediaFormatId))
                .ToList();

            // The filtered list is built once, when this method runs. The callback captures it and
            // copies it, together with the icon URL, into each editor's settings.
            tinySettings.AddExternalPlugin("digi-image-tools", resourcePath,
                (settings, content, propertyName) =>
                {
                    settings["digi-media-formats"] = filteredMediaFormats;
                    settings["digi-media-formats-icon"] = iconUrl;
                });

            return tinySettings;
        }
    }
}
