/*
 * REST store "widgetsearch" for the search widget. GetBriveNiaSystemConfigs builds the crop, sort
 * and asset type filter options from the client configuration, each with a localized caption, and
 * a missing configuration section gives an empty list. FindParentFolder takes the numeric asset id
 * from the front of an underscore-separated content id and loads that asset under the folder given
 * by defaultParentId.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.Localization;
using EPiServer.Shell.Services.Rest;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Brivenia.Optimizely.Extensions;
using Brivenia.Optimizely.Helpers.Internal;
using Brivenia.Optimizely.Models.Internal;
using Brivenia.Optimizely.Models.Media;
using Microsoft.AspNetCore.Mvc;

namespace Brivenia.Optimizely.Controllers.Rest
{
    [RestStore("widgetsearch")]
    public class WidgetSearchStore : RestControllerBase
    {
        private readonly IBriveniaClient _client;
        private readonly LocalizationService _localizationService;

        public WidgetSearchStore(IBriveniaClient client, LocalizationService localizationService)
        {
            _client = client;
            _localizationService = localizationService;
        }
        
        private string CleanCropName(string CropName)
        {
            var parts = CropName.Split(' ');

            // Drops the first space-separated word. "Hero 16x9 wide" becomes "16x9 wide", and a
            // single-word name is kept as it is.
            return parts.Length == 1 ? parts[0] : string.Join(" ", parts.Skip(1).ToArray());
        }
        public RestResult GetBriveNiaSystemConfigs()
        {
            var types = new List<Tuple<int, string>>();
            if (_client.Configuration.RemoteConfig != null && _client.Configuration.RemoteConfig.AssetTypes != null)
            {
                // Each asset type becomes an (id, name) pair, with the id cast to int.
                types.AddRange(_client.Configuration.RemoteConfig.AssetTypes.Select(at =>
                    Tuple.Create((int)at.Id, at.Name)
                ).ToList());
            }

            var sort = new List<Tuple<string, string, bool>>();
            if (_client.Configuration.SortFields != null)
            {
                // The third item is true for each sort field whose key equals DefaultSorting,
                // which marks the preselected option.
                sort.AddRange(_client.Configuration.SortFields.Select(s =>
                    new Tuple<string, string, bool>(s.Key, s.Value, _client.Configuration.DefaultSorting == s.Key)
                ).ToList());
            }

            var crop = new List<Tuple<string, string>>();
            if (_client.Configuration.Crops != null)
            {
                // Pairs the full crop name, used as the value, with its shortened display text.
                crop.AddRange(_client.Configuration.Crops.Select(t =>
                    new Tuple<string, string>(t.CropName, CleanCropName(t.CropName))
                ).ToList());
            }
            // Each option group repeats its key, adds a translated caption and carries its list
            // under data.
            var data = new Dictionary<string, object>
            {
                {"crop", new { key = "crop", text = _localizationService.UITranslate("/brivenia/generalcaptions/croptype"), data = crop }},
                {"sort", new { key = "sort", text = _localizationService.UITranslate("/brivenia/generalcaptions/sort"), data = sort }},
                {"type", new { key = "type", text = _localizationService.UITranslate("/brivenia/generalcaptions/assettype"), data = types }}
            };

            return Rest(data);
        }

        public RestResultBase FindParentFolder(string contentId, int defaultParentId)
        {
            if( string.IsNullOrEmpty(contentId))
            {
                return new RestStatusCodeResult(HttpStatusCode.BadRequest);
            }

            // For example, "1234_5" gives 1234, and "_1234" also gives 1234 because empty parts
            // are removed. Only the first part is used.
            var parts = contentId.Split(new[] { "_"  }, StringSplitOptions.RemoveEmptyEntries);
            // Empty only when contentId consists solely of underscores.
            if( parts.Length == 0)
            {
                return new RestStatusCodeResult(HttpStatusCode.BadRequest);
            }

            if(!int.TryParse(parts[0], out var intValue))
            {
                return new RestStatusCodeResult(HttpStatusCode.BadRequest);
            }

            var contentReference = defaultParentId.GetReferenceFromFolderId();
            // The as cast gives null when the loaded content is not IBriveniaContent, and that
            // null is still returned through Rest.
            var asset = _client.GetContentAsset(intValue.GetReferenceFromAssetId(), contentReference) as IBriveniaContent;


            return Rest(asset);
        }

    }
}
