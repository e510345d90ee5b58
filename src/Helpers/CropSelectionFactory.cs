/*
 * Builds the editor dropdown of crops: a translated "not set" entry comes first, then one entry
 * for each configured crop, with the crop name as both label and value.
 */
using System.Collections.Generic;
using System.Linq;
using Brivenia.Optimizely.Constants;
using Brivenia.Optimizely.Extensions;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ObjectEditing;

namespace Brivenia.Optimizely.Helpers;

public class
    CropSelectionFactory :
        ISelectionFactory
{
    private readonly Injected<IBriveniaClient> _client;

    public IEnumerable<ISelectItem> GetSelections(ExtendedMetadata metadata)
    {
        // The empty value stands for no crop; its label is looked up in the editor's UI language.
        var crop = new SelectItem
        { Text = LocalizationService.Current.UITranslate("/brivenia/generalcaptions/cropnoteset"), Value = "" };

        var crops = _client.Service.Configuration.Crops.Select(c =>
            new SelectItem
            {
                Text = c.CropName,
                Value = c.CropName
            });

        return new ISelectItem[] { crop }.Union(crops);
    }
}
