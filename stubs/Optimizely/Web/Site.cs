// Stand-in for Optimizely CMS 12 (EPiServer.Web): the site definition, URL segments, template/site resolvers and the context mode.
using System;
using System.Globalization;
using System.Text;
using EPiServer.Core;

namespace EPiServer.Web
{
    public enum ContextMode { Default }

    /// <summary>The one site: fixed host references for root, global assets and start page.</summary>
    public class SiteDefinition
    {
        public static SiteDefinition Current { get; set; } = new SiteDefinition();

        public Uri SiteUrl { get; set; } = new Uri("http://localhost/");
        public ContentReference RootPage { get; set; } = new ContentReference(1);
        public ContentReference GlobalAssetsRoot { get; set; } = new ContentReference(3);
        public ContentReference StartPage { get; set; } = new ContentReference(4);
    }

    public interface ISiteDefinitionRepository { }
    public interface ISiteDefinitionResolver { }
    public class DefaultSiteDefinitionRepository : ISiteDefinitionRepository, ISiteDefinitionResolver { }

    public interface ITemplateResolver { }
    public class TemplateResolver : ITemplateResolver { }

    public interface IUrlSegmentGenerator
    {
        string Create(string proposedSegment);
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

        private static bool IsValidChar(char c) => c < 128 && (char.IsLetterOrDigit(c) || c == '-' || c == '_' || c == '.' || c == '~');
    }
}
