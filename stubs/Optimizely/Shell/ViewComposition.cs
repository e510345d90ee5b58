// Stand-in for Optimizely CMS 12 (EPiServer.Shell.ViewComposition): edit-UI components found by [Component].
using System;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer.Shell.ViewComposition
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ComponentAttribute : Attribute { }

    public class Setting
    {
        public Setting(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; }
    }

    public abstract class ComponentDefinitionBase
    {
        protected ComponentDefinitionBase(string widgetType) { WidgetType = widgetType; }
        public string WidgetType { get; }
        public string Title { get; set; }
        public string Description { get; set; }
        public int SortOrder { get; set; }
        public string[] Categories { get; set; } = Array.Empty<string>();
        public string[] PlugInAreas { get; set; } = Array.Empty<string>();
        public IList<Setting> Settings { get; } = new List<Setting>();
    }

    /// <summary>The components of the [Component] classes of the loaded assemblies.</summary>
    public class ComponentRegistry
    {
        private readonly Lazy<IReadOnlyList<ComponentDefinitionBase>> _components = new Lazy<IReadOnlyList<ComponentDefinitionBase>>(() =>
            ShellTypes.WithAttribute<ComponentAttribute>().Select(t => (ComponentDefinitionBase)Activator.CreateInstance(t)).ToList());

        public IEnumerable<ComponentDefinitionBase> List() => _components.Value;
    }
}
