/*
 * Newtonsoft.Json models for metafield definitions whose numbers arrive as JSON strings.
 * MetaFieldItem holds one field together with its per-language labels, asset types and group. Most
 * of its integer properties go through ParseStringConverter, which reads a string token, parses it
 * to int and writes ints back out as strings. Properties typed as string, such as SubGroupId,
 * MaxLength or UploadRequired, keep the raw text with no parsing.
 */
using Newtonsoft.Json;
using System;

namespace Brivenia.Optimizely.Models.Internal
{
    public class MetaFieldItem
    {
        /// <summary>
        /// Through the converter, "itemId": "42" binds as 42, while text that is not a whole
        /// number, such as "4.2" or "", makes deserialization throw.
        /// </summary>
        [JsonProperty("itemId")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int ItemId { get; set; }

        [JsonProperty("total")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int Total { get; set; }

        [JsonProperty("id")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int Id { get; set; }

        [JsonProperty("groupId")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int GroupId { get; set; }

        /// <summary>
        /// No converter, so any text, an empty one included, passes through as given.
        /// </summary>
        [JsonProperty("subGroupId")]
        public string SubGroupId { get; set; }

        [JsonProperty("prevref")]
        public string Prevref { get; set; }

        [JsonProperty("sortIndex")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int SortIndex { get; set; }

        [JsonProperty("name")]
        public string Name { get; set; }

        [JsonProperty("description")]
        public string Description { get; set; }

        [JsonProperty("maxLength")]
        public string MaxLength { get; set; }

        [JsonProperty("formFieldSize")]
        public string FormFieldSize { get; set; }

        [JsonProperty("dataTypeId")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int DataTypeId { get; set; }

        /// <summary>
        /// ShowInList, IsSystemField, ReadOnly and similar flags are held as parsed integers, not
        /// booleans.
        /// </summary>
        [JsonProperty("showInList")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int ShowInList { get; set; }

        [JsonProperty("isSystemField")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int IsSystemField { get; set; }

        [JsonProperty("readOnly")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int ReadOnly { get; set; }

        [JsonProperty("assetTypeRestriction")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int AssetTypeRestriction { get; set; }

        [JsonProperty("autotranslate")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int Autotranslate { get; set; }

        [JsonProperty("guid")]
        public string Guid { get; set; }

        /// <summary>
        /// Mapped from the JSON key required, which differs from the property name.
        /// </summary>
        [JsonProperty("required")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int ItemRequired { get; set; }

        [JsonProperty("uploadRequired")]
        public string UploadRequired { get; set; }

        /// <summary>
        /// Holds one element per label entry, each with its own language id and sort index.
        /// </summary>
        [JsonProperty("metafieldLabel")]
        public MetafieldLabelElement[] MetafieldLabels { get; set; }

        [JsonProperty("assetType")]
        public MetaAssetType[] AssetType { get; set; }

        /// <summary>
        /// A single nested group object, not an array like the labels and asset types.
        /// </summary>
        [JsonProperty("metaFieldGroup")]
        public MetaFieldGroup MetaFieldGroup { get; set; }
    }

    public class MetaAssetType
    {
        [JsonProperty("languageId")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int LanguageId { get; set; }

        [JsonProperty("assetTypeName")]
        public string AssetTypeName { get; set; }

        [JsonProperty("assetTypeSortIndex")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int AssetTypeSortIndex { get; set; }

        [JsonProperty("metafieldGroupId")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int MetafieldGroupId { get; set; }
    }

    public class MetafieldLabelElement
    {
        [JsonProperty("metafieldLabelId")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int MetafieldLabelId { get; set; }

        [JsonProperty("languageId")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int LanguageId { get; set; }

        [JsonProperty("isPublic")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int IsPublic { get; set; }

        [JsonProperty("labelSortIndex")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int LabelSortIndex { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("defaultValue")]
        public string DefaultValue { get; set; }
    }

    public class MetaFieldGroup
    {
        [JsonProperty("metafieldGroupName")]
        public string MetafieldGroupName { get; set; }

        [JsonProperty("metafieldGroupId")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int MetafieldGroupId { get; set; }

        [JsonProperty("metafieldGroupIsSubGroup")]
        [JsonConverter(typeof(ParseStringConverter))]
        public int MetafieldGroupIsSubGroup { get; set; }
    }

    /// <summary>
    /// Converts between JSON string tokens and int values in both directions, so numbers survive a
    /// round trip as text.
    /// </summary>
    internal class ParseStringConverter : JsonConverter
    {
        /// <summary>
        /// Accepts int and nullable int as targets.
        /// </summary>
        public override bool CanConvert(Type t) => t == typeof(int) || t == typeof(int?);

        public override object ReadJson(JsonReader reader, Type t, object existingValue, JsonSerializer serializer)
        {
            // A JSON null returns null instead of reaching the parse step.
            if (reader.TokenType == JsonToken.Null) return null;
            // The token is read as a string first, so the number is expected as text, for example
            // "7".
            var value = serializer.Deserialize<string>(reader);

            // int.TryParse allows surrounding whitespace and a leading sign, so " 12" gives 12 and
            // "-3" gives -3. Values such as "12.0", "abc", "" or "3000000000", which is past
            // Int32.MaxValue, fail and reach the throw.
            if (int.TryParse(value, out var l))
            {
                return l;
            }
            // A value that does not parse ends deserialization with an exception, and no default
            // value is put in its place.
            throw new Exception("Cannot unmarshal type int");
        }

        public override void WriteJson(JsonWriter writer, object untypedValue, JsonSerializer serializer)
        {
            // Null is written as a JSON null.
            if (untypedValue == null)
            {
                serializer.Serialize(writer, null);
                return;
            }
            // A non-null value is unboxed as int and written as its string form, so 7 becomes "7",
            // the shape that ReadJson expects.
            var value = (int)untypedValue;
            serializer.Serialize(writer, value.ToString());
            return;
        }

        /// <summary>
        /// A shared instance of the converter, which holds no state between calls.
        /// </summary>
        public static readonly ParseStringConverter Singleton = new ParseStringConverter();
    }
}
