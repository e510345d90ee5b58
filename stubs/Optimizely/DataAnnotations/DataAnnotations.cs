// Stand-in for Optimizely CMS 12 (EPiServer.DataAnnotations): attributes of content model classes and their properties.
using System;

namespace EPiServer.DataAnnotations
{
    [AttributeUsage(AttributeTargets.Class)]
    public class ContentTypeAttribute : Attribute
    {
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string GUID { get; set; }
        public bool AvailableInEditMode { get; set; } = true;
    }

    [AttributeUsage(AttributeTargets.Property)]
    public class CultureSpecificAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Property)]
    public class AllowedTypesAttribute : Attribute
    {
        public Type[] AllowedTypes { get; set; } = Array.Empty<Type>();
    }

    /// <summary>The size of an image blob property the CMS generates from the media's binary.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ImageDescriptorAttribute : Attribute
    {
        public int Width { get; set; }
        public int Height { get; set; }
        public bool Pregenerated { get; set; }
    }
}
