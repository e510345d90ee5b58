// Stand-in for Optimizely CMS 12 (EPiServer.Shell.ObjectEditing): selection factories and their items.
using System.Collections.Generic;

namespace EPiServer.Shell.ObjectEditing
{
    public interface ISelectItem
    {
        string Text { get; }
        object Value { get; }
    }

    public class SelectItem : ISelectItem
    {
        public string Text { get; set; }
        public object Value { get; set; }
    }

    /// <summary>The metadata of the property being edited; plain: the property's name.</summary>
    public class ExtendedMetadata
    {
        public string PropertyName { get; set; }
    }

    public interface ISelectionFactory
    {
        IEnumerable<ISelectItem> GetSelections(ExtendedMetadata metadata);
    }
}
