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
        public static LanguageSelector AutoDetect() =>
            new LanguageSelector((ServiceLocator.Current?.GetService(typeof(IContentLanguageAccessor)) as IContentLanguageAccessor)?.Language?.Name ?? ContentLanguageAccessor.DefaultLanguage);
    }

    /// <summary>
    /// An empty class in this stub, unlike the CMS's factory, which creates language selectors such
    /// as auto-detecting and fallback ones.
    /// </summary>
    public class LanguageSelectorFactory { }

    public interface IContentLanguageAccessor
    {
        CultureInfo Language { get; set; }
    }

    /// <summary>The request's content language: set for the request, else the default language.</summary>
    public class ContentLanguageAccessor : IContentLanguageAccessor
    {
        public const string DefaultLanguage = "en";
        private const string ItemKey = "EPiServer:ContentLanguage";
        private readonly IHttpContextAccessor _httpContextAccessor;

        public ContentLanguageAccessor(IHttpContextAccessor httpContextAccessor) { _httpContextAccessor = httpContextAccessor; }

        public CultureInfo Language
        {
            get => _httpContextAccessor.HttpContext?.Items[ItemKey] as CultureInfo ?? new CultureInfo(DefaultLanguage);
            set { if (_httpContextAccessor.HttpContext != null) _httpContextAccessor.HttpContext.Items[ItemKey] = value; }
        }
    }

    public class EPiServerException : System.Exception
    {
        public EPiServerException(string message) : base(message) { }
    }
}
