/*
 * Fills an editor dropdown with the asset types from the Brivenia client's remote configuration,
 * showing each name and storing its numeric id as text.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ObjectEditing;

namespace Brivenia.Optimizely.Helpers;

using Brivenia.Optimizely;

public class AssetTypeSelectionFactory : ISelectionFactory
{
    private readonly Injected<IBriveniaClient> _client;

    public IEnumerable<ISelectItem> GetSelections(ExtendedMetadata metadata)
    {
        return _client.Service.Configuration.RemoteConfig.AssetTypes
            .Select(f => new SelectItem { Text = f.Name, Value = f.Id.ToString() });
    }
}
