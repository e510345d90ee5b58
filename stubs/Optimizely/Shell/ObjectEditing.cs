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

    /// <summary>The metadata of the property being edited (plain: nothing here reads it).</summary>
    public class ExtendedMetadata { }

    public interface ISelectionFactory
    {
        IEnumerable<ISelectItem> GetSelections(ExtendedMetadata metadata);
    }
}
