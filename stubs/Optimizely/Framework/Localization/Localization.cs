// Stand-in for Optimizely CMS 12 (EPiServer.Framework.Localization): localization service over XML translation providers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using EPiServer.ServiceLocation;

namespace EPiServer.Framework.Localization
{
    public abstract class LocalizationService
    {
        public static LocalizationService Current => ServiceLocator.Current.GetInstance<LocalizationService>();

        public virtual CultureInfo FallbackCulture { get; set; } = new CultureInfo("en");

        public string GetStringByCulture(string resourceKey, CultureInfo culture)
        {
            for (var c = culture ?? FallbackCulture; ; c = c.Parent)
            {
                var value = LoadString(resourceKey, c);
                if (value != null) return value;
                if (c.Equals(CultureInfo.InvariantCulture)) break;
            }
            return LoadString(resourceKey, FallbackCulture) ?? $"[Missing text '{resourceKey}' for '{(culture ?? FallbackCulture).EnglishName}']";
        }

        protected abstract string LoadString(string resourceKey, CultureInfo culture);
    }

    public abstract class LocalizationProvider
    {
        public string Name { get; set; }
        public abstract string GetString(string originalKey, string[] normalizedKey, CultureInfo culture);
    }

    /// <summary>Asks its providers in order; the first that knows the key answers.</summary>
    public class ProviderBasedLocalizationService : LocalizationService
    {
        private readonly List<LocalizationProvider> _providers = new List<LocalizationProvider>();

        public void AddProvider(LocalizationProvider provider) { lock (_providers) _providers.Add(provider); }

        protected override string LoadString(string resourceKey, CultureInfo culture)
        {
            var normalized = resourceKey.Trim('/').Split('/', StringSplitOptions.RemoveEmptyEntries).Select(k => k.ToLowerInvariant()).ToArray();
            lock (_providers)
                return _providers.Select(p => p.GetString(resourceKey, normalized, culture)).FirstOrDefault(s => s != null);
        }
    }

    public interface IUserInterfaceLanguageAccessor
    {
        CultureInfo Language { get; }
    }

    public class UserInterfaceLanguageAccessor : IUserInterfaceLanguageAccessor
    {
        /// <summary>
        /// Always English in this stub, whatever the request or user; in Optimizely this follows
        /// the current user's interface language.
        /// </summary>
        public CultureInfo Language => new CultureInfo("en");
    }
}

namespace EPiServer.Framework.Localization.XmlResources
{
    /// <summary>Translations in the CMS language XML: &lt;languages&gt;&lt;language id="en"&gt;&lt;a&gt;&lt;b&gt;text&lt;/b&gt;&lt;/a&gt;... for key /a/b.</summary>
    public class XmlLocalizationProvider : LocalizationProvider
    {
        private readonly Dictionary<string, Dictionary<string, string>> _strings = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);

        public virtual void Load(Stream stream)
        {
            foreach (var language in XDocument.Load(stream).Root.Elements("language"))
            {
                var id = (string)language.Attribute("id") ?? "";
                if (!_strings.TryGetValue(id, out var table)) _strings[id] = table = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var leaf in language.Descendants().Where(e => !e.HasElements))
                    table[string.Join("/", leaf.AncestorsAndSelf().TakeWhile(e => e != language).Reverse().Select(e => e.Name.LocalName))] = leaf.Value;
            }
        }

        public override string GetString(string originalKey, string[] normalizedKey, CultureInfo culture) =>
            _strings.TryGetValue(culture.Name, out var table) && table.TryGetValue(string.Join("/", normalizedKey), out var value) ? value : null;
    }
}
