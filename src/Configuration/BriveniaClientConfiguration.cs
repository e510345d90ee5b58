/*
 * Holds the settings the connector reads at run time, taken partly from the site's bound options
 * and partly from the DAM's remote configuration. The site-backed members read the options value
 * on each access. The remote members stay null until InitConfiguration succeeds;
 * DAMLanguageConfigurations is the exception and starts empty. Each later successful call replaces
 * all of them together. Callers need a successful InitConfiguration before relying on languages,
 * formats, crops, sort fields or the default language id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brivenia.Optimizely.Constants.Enums;
using Brivenia.Optimizely.Helpers.Internal;
using Brivenia.Optimizely.Models;
using Brivenia.Optimizely.Models.Media;
using EPiServer.Logging;
using Microsoft.Extensions.Options;

namespace Brivenia.Optimizely.Configuration
{
    /// <summary>
    /// The client's configuration: the DAM's remote configuration (fetched by InitConfiguration) joined with the site's settings.
    /// </summary>
    public class BriveniaClientConfiguration
    {
        private readonly DAMIntegrationConfiguration _settings;
        private readonly BriveniaServiceWrapper _wrapper;

        public BriveniaClientConfiguration(IOptions<DAMIntegrationConfiguration> settings, BriveniaServiceWrapper wrapper)
        {
            // The options value is taken once, here, and every site-backed property reads from
            // this one object.
            _settings = settings.Value;
            _wrapper = wrapper;
        }

        public EpiserverConfig RemoteConfig { get; private set; }
        public List<EpiserverConfig> DAMLanguageConfigurations { get; private set; } = new List<EpiserverConfig>();
        public List<Language> Languages { get; private set; }
        public List<MediaFormat> MediaFormats { get; private set; }
        public List<Crop> Crops { get; private set; }
        public Dictionary<string, string> SortFields { get; private set; }

        public string DefaultSorting => RemoteConfig?.SortType;
        public string DefaultLanguageName => RemoteConfig?.DefaultLanguage ?? "en";
        /// <summary>
        /// Finds the language whose short name equals DefaultLanguageName. When Languages is null
        /// or nothing matches, it uses the remote LanguageId, then 0. For example, before any
        /// InitConfiguration there is no remote config, so DefaultLanguageName is "en" and the id
        /// is 0.
        /// </summary>
        public int DefaultLanguageId => Languages?.Find(l => l.LanguageShort == DefaultLanguageName)?.LanguageId ?? RemoteConfig?.LanguageId ?? 0;

        /// <summary>
        /// Only image and video DAM types have a content type mapped here; any other asset type
        /// finds no entry.
        /// </summary>
        public Dictionary<int, Type> AssetTypeMappings { get; } = new Dictionary<int, Type>
        {
            { (int)AssetType.Image, typeof(Image) },
            { (int)AssetType.Video, typeof(Video) }
        };

        public string Name => _settings.Name;
        /// <summary>
        /// An empty or missing base url gives null. A malformed one throws UriFormatException on
        /// every access, because a new Uri is built each time.
        /// </summary>
        public Uri Baseurl => string.IsNullOrEmpty(_settings.Connection?.BaseUrl) ? null : new Uri(_settings.Connection.BaseUrl);
        public string MediaManagerUrl => _settings.MediaManagerUrl;
        public bool IsReadOnlyUser => _settings.IsReadOnlyUser;
        public bool ForceDefaultLanguage => _settings.ForceDefaultLanguage;
        public string DefaultImageMediaFormat => _settings.DefaultImageMediaFormat;
        public int DefaultVideoMediaformat => _settings.DefaultVideoMediaformat;
        public VideoPlaybackType VideoPlaybackType => _settings.VideoPlaybackType;
        public string VideoCdnBaseUrl => _settings.VideoCdnBaseUrl;
        public TimeSpan DigiCacheTimeSpanOut => (_settings.Cache?.TimeOut).ToTimespan();
        public BriveniaWebhookElement BriveniaWebhook => _settings.BriveniaWebhook;
        public List<RoleMappingElement> RoleMappings => _settings.RoleMappings;
        public List<FallbackIconMappingElement> FallbackIconMappings => _settings.FallbackIconMappings;
        public string DatabaseName => _settings.DatabaseName;

        /// <summary>
        /// Fetches the remote configuration from the DAM: the system configuration, one per language, languages, media formats, crops and sort fields.
        /// </summary>
        /// <returns>false when the DAM can't be reached</returns>
        public bool InitConfiguration()
        {
            try
            {
                EpiserverConfig config = _wrapper.FetchAllConfiguration();
                // A null answer is treated like an unreachable DAM, and all previously fetched
                // values are kept.
                if (config == null)
                {
                    return false;
                }

                // Fetches each language's configuration one after another, blocking on each task's
                // Result. Null configurations are dropped, and a null language list gives an empty
                // list. If any call fails, the exception, wrapped in an AggregateException by
                // Result, leaves Select before the assignment and goes to the catch.
                DAMLanguageConfigurations = (config.Languages ?? new List<Language>())
                    .Select(l => _wrapper.GetLanguageConfiguration(l.LanguageId).Result)
                    .Where(c => c != null).ToList();
                // These are set only after every language configuration has been fetched. A
                // refresh that fails therefore changes none of the remote values.
                RemoteConfig = config;
                Languages = config.Languages;
                MediaFormats = config.Formats;
                Crops = config.Crops;
                SortFields = config.SortFields;
                return true;
            }
            catch (Exception ex)
            {
                // The failure is logged with its message only and reported as false; it is not
                // rethrown.
                LogManager.GetLogger(GetType()).Error($"BriveniaClientConfiguration::InitConfiguration: Cannot fetch the configuration from Brivenia, Error: {ex.Message}");
                return false;
            }
        }
    }
}
