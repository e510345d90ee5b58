using System;

namespace Brivenia.Optimizely.Attributes
{
    /// <summary>
    /// Binds a Blob property to a DAM media format: by the format's guid, else its id; JsonId is the file url's key in the asset JSON.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property, Inherited = true)]
    public class BriveniaMediaFormatAttribute : Attribute
    {
        public string JsonId { get; set; }

        public string Guid { get; set; }

        public int MediaFormatId { get; set; }
    }
}
