/*
 * Configuration data: languages, sort options, a main search folder id, an upload name and a
 * portal menu label id.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Brivenia.Optimizely.Models;

public class Config
{
     public int ItemId { get; set; }
        public List<Language> Languages { get; set; }
        public List<string> SortTypes { get; set; }
        public string SortType { get; set; }
        public int MainSearchFolderId { get; set; }

        public string UploadName { get; set; }
        public PortalMenu PortalMenu { get; set; }
}

public class PortalMenu
{
    public int MetafieldLabelId { get; set; }
}

public class Language
{
    public int ItemId { get; set; }
    public int TotalCases { get; set; }
    public int LanguageId { get; set; }
    public string LanguageShort { get; set; }
    public int LanguageLcid { get; set; }

    /// <summary>
    /// System.Text.Json fills Name from the JSON field languageName rather than Name.
    /// </summary>
    [JsonPropertyName("languageName")]
    public string Name { get; set; }
}
