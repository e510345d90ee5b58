using System;

namespace Brivenia.Optimizely.Attributes
{
    /// <summary>
    /// Binds a content property to a DAM metafield: JsonId is the field's key in the asset JSON, Guid the metafield's guid.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class BriveniaMetafieldAttribute : Attribute
    {
        public BriveniaMetafieldAttribute(string jsonId, string guid)
        {
            JsonId = jsonId;
            Guid = guid;
        }

        public string JsonId { get; }

        public string Guid { get; }
    }
}
