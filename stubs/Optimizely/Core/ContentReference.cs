// Stand-in for Optimizely CMS 12 (EPiServer.Core): content references.
using System;
using System.Globalization;
using EPiServer.Web;

namespace EPiServer.Core
{
    public class ContentReference : IEquatable<ContentReference>
    {
        /// <summary>
        /// The CMS's empty reference is read-only, but this shared instance can be changed through
        /// its setters. A change would then appear everywhere it is handed out, including results
        /// of TryParse and new content from ContentFactory.
        /// </summary>
        public static readonly ContentReference EmptyReference = new ContentReference();

        public ContentReference() { }
        public ContentReference(int contentID) { ID = contentID; }
        public ContentReference(int contentID, string providerName) : this(contentID, 0, providerName) { }
        public ContentReference(int contentID, int versionID, string providerName)
        {
            ID = contentID;
            WorkID = versionID;
            ProviderName = string.IsNullOrEmpty(providerName) ? null : providerName;
        }

        public int ID { get; set; }
        public int WorkID { get; set; }
        public string ProviderName { get; set; }

        public static ContentReference StartPage => SiteDefinition.Current.StartPage;
        public static ContentReference GlobalBlockFolder => SiteDefinition.Current.GlobalAssetsRoot;

        public static bool IsNullOrEmpty(ContentReference contentLink) => contentLink == null || (contentLink.ID == 0 && contentLink.WorkID == 0 && contentLink.ProviderName == null);

        public ContentReference ToReferenceWithoutVersion() => new ContentReference(ID, 0, ProviderName);

        public bool CompareToIgnoreWorkID(ContentReference contentReference) =>
            contentReference != null && contentReference.ID == ID && string.Equals(contentReference.ProviderName, ProviderName, StringComparison.Ordinal);

        /// <summary>Format "ID[_WorkID[_Provider]]", e.g. "12", "12_3", "-5__DIGI".</summary>
        public static ContentReference Parse(string complexReference)
        {
            if (!TryParse(complexReference, out var result)) throw new FormatException($"'{complexReference}' is not a content reference.");
            return result;
        }

        public static bool TryParse(string complexReference, out ContentReference result)
        {
            result = EmptyReference;
            if (string.IsNullOrWhiteSpace(complexReference)) return false;
            var parts = complexReference.Split('_');
            if (!int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)) return false;
            var workId = 0;
            if (parts.Length > 1 && parts[1].Length > 0 && !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out workId)) return false;
            result = new ContentReference(id, workId, parts.Length > 2 ? string.Join("_", parts, 2, parts.Length - 2) : null);
            return true;
        }

        public override string ToString() =>
            ProviderName != null ? $"{ID}_{(WorkID != 0 ? WorkID.ToString(CultureInfo.InvariantCulture) : "")}_{ProviderName}"
            : WorkID != 0 ? $"{ID}_{WorkID}" : ID.ToString(CultureInfo.InvariantCulture);

        public bool Equals(ContentReference other) => other is not null && other.ID == ID && other.WorkID == WorkID && string.Equals(other.ProviderName, ProviderName, StringComparison.Ordinal);
        public override bool Equals(object obj) => Equals(obj as ContentReference);
        public override int GetHashCode() => HashCode.Combine(ID, WorkID, ProviderName);

        public static bool operator ==(ContentReference x, ContentReference y) => x is null ? y is null : x.Equals(y);
        public static bool operator !=(ContentReference x, ContentReference y) => !(x == y);
    }
}
