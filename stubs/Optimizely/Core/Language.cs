// Stand-in for Optimizely CMS 12 (EPiServer.Core): language selectors and the current content language.
using System.Globalization;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Http;

namespace EPiServer.Core
{
    public interface ILanguageSelector
    {
        CultureInfo Language { get; }
    }

    public class LanguageSelector : ILanguageSelector
    {
        public LanguageSelector(string languageBranch) { LanguageBranch = languageBranch; }
        public string LanguageBranch { get; }
        public CultureInfo Language => string.IsNullOrEmpty(LanguageBranch) ? null : new CultureInfo(LanguageBranch);

        /// <summary>The language of the current request (the content language accessor's).</summary>
        public static LanguageSelector AutoDetect() => AutoDetect(false);
        public static LanguageSelector AutoDetect(bool enableMasterLanguageFallback) =>
            new LanguageSelector((ServiceLocator.Current?.GetService(typeof(IContentLanguageAccessor)) as IContentLanguageAccessor)?.Language?.Name ?? ContentLanguageAccessor.DefaultLanguage);
    }

    public class LanguageSelectorFactory
    {
        public virtual ILanguageSelector AutoDetect(bool enableMasterLanguageFallback = false) => LanguageSelector.AutoDetect(enableMasterLanguageFallback);
    }

    public interface IContentLanguageAccessor
    {
        CultureInfo Language { get; set; }
    }

    /// <summary>The request's content language: set for the request, else ?epslanguage=xx, else the default language.</summary>
    public class ContentLanguageAccessor : IContentLanguageAccessor
    {
        public const string DefaultLanguage = "en";
        private const string ItemKey = "EPiServer:ContentLanguage";
        private readonly IHttpContextAccessor _httpContextAccessor;

        public ContentLanguageAccessor(IHttpContextAccessor httpContextAccessor) { _httpContextAccessor = httpContextAccessor; }

        public CultureInfo Language
        {
            get
            {
                var context = _httpContextAccessor.HttpContext;
                if (context?.Items[ItemKey] is CultureInfo culture) return culture;
                string requested = context?.Request.Query["epslanguage"];
                return new CultureInfo(string.IsNullOrEmpty(requested) ? DefaultLanguage : requested);
            }
            set { if (_httpContextAccessor.HttpContext != null) _httpContextAccessor.HttpContext.Items[ItemKey] = value; }
        }
    }

    public class EPiServerException : System.Exception
    {
        public EPiServerException(string message) : base(message) { }
    }
}
