// Stand-in for Optimizely CMS 12 (EPiServer.Cms.TinyMce.Core): the TinyMCE editor configuration add-ons extend.
using System;
using System.Collections.Generic;
using EPiServer.Core;

namespace EPiServer.Cms.TinyMce.Core
{
    /// <summary>The editor's settings: external plug-ins, toolbar entries and custom-settings callbacks.</summary>
    public class TinyMceSettings
    {
        private readonly List<Action<IDictionary<string, object>, IContent, string>> _callbacks = new List<Action<IDictionary<string, object>, IContent, string>>();

        public IDictionary<string, string> ExternalPlugins { get; } = new Dictionary<string, string>();
        public IList<string> Toolbar { get; } = new List<string>();

        public TinyMceSettings AddExternalPlugin(string pluginName, string url, Action<IDictionary<string, object>, IContent, string> customSettings)
        {
            ExternalPlugins[pluginName] = url;
            _callbacks.Add(customSettings);
            return this;
        }

        public TinyMceSettings AppendToolbar(string toolbar)
        {
            Toolbar.Add(toolbar);
            return this;
        }

        /// <summary>The settings the editor gets (custom-settings callbacks applied).</summary>
        public IDictionary<string, object> GetSettings()
        {
            var settings = new Dictionary<string, object>
            {
                ["external_plugins"] = new Dictionary<string, string>(ExternalPlugins),
                ["toolbar"] = string.Join(" | ", Toolbar),
            };
            foreach (var callback in _callbacks) callback(settings, null, null);
            return settings;
        }
    }

    public class TinyMceConfiguration
    {
        private readonly TinyMceSettings _default = new TinyMceSettings();

        /// <summary>The settings every XHTML property gets unless configured otherwise.</summary>
        public TinyMceSettings Default() => _default;
    }
}
