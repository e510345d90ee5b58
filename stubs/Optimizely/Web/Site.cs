// Stand-in for Optimizely CMS 12 (EPiServer.Web): the site definition, URL segments, template/site resolvers and the context mode.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using EPiServer.Core;

namespace EPiServer.Web
{
    public enum ContextMode { Undefined, Default, Preview, Edit }

    /// <summary>The one site: fixed host references for root, waste basket, global assets and start page.</summary>
    public class SiteDefinition
    {
        public static SiteDefinition Current { get; set; } = new SiteDefinition();

        public Uri SiteUrl { get; set; } = new Uri("http://localhost/");
        public ContentReference RootPage { get; set; } = new ContentReference(1);
        public ContentReference WasteBasket { get; set; } = new ContentReference(2);
        public ContentReference GlobalAssetsRoot { get; set; } = new ContentReference(3);
        public ContentReference StartPage { get; set; } = new ContentReference(4);
    }

    public interface ISiteDefinitionRepository
    {
        IEnumerable<SiteDefinition> List();
    }

    public interface ISiteDefinitionResolver
    {
        SiteDefinition GetByContent(ContentReference contentLink, bool fallbackToWildcard);
    }

    public class DefaultSiteDefinitionRepository : ISiteDefinitionRepository, ISiteDefinitionResolver
    {
        public IEnumerable<SiteDefinition> List() => new[] { SiteDefinition.Current };
        public SiteDefinition GetByContent(ContentReference contentLink, bool fallbackToWildcard) => SiteDefinition.Current;
    }

    public interface ITemplateResolver { }
    public class TemplateResolver : ITemplateResolver { }

    public interface IUrlSegmentGenerator
    {
        string Create(string proposedSegment);
        bool IsValid(string segment);
    }

    /// <summary>Lower case, diacritics removed, anything but letters, digits, '-', '_', '.' and '~' replaced by '-'.</summary>
    public class UrlSegmentGenerator : IUrlSegmentGenerator
    {
        public string Create(string proposedSegment)
        {
            if (string.IsNullOrWhiteSpace(proposedSegment)) return string.Empty;
            var builder = new StringBuilder();
            foreach (var c in proposedSegment.Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD))
            {
                if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
                builder.Append(IsValidChar(c) ? c : '-');
            }
            var segment = builder.ToString();
            while (segment.Contains("--")) segment = segment.Replace("--", "-");
            return segment.Trim('-');
        }

        public bool IsValid(string segment) => !string.IsNullOrEmpty(segment) && segment.All(IsValidChar);
        private static bool IsValidChar(char c) => c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' || c == '~');
    }
}
