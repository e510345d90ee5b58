/*
 * Lists the media formats from the Brivenia client configuration for an editor dropdown, labelled
 * by name.
 */
using System.Collections.Generic;
using System.Linq;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ObjectEditing;

namespace Brivenia.Optimizely.Helpers;

using Brivenia.Optimizely;

public class
    MediaFormatSelectionFactory :
        ISelectionFactory
{
    private readonly Injected<IBriveniaClient> _client;

    public IEnumerable<ISelectItem> GetSelections(ExtendedMetadata metadata)
    {
        // The value is the numeric format id as text, a form that GetValidFormat accepts when that
        // id is among the configured formats.
        return _client.Service.Configuration.MediaFormats.Select(f =>
            new SelectItem
            {
                Text = f.Name,
                Value = f.MediaFormatId.ToString()
            });
    }
}
