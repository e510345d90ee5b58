// Stand-in for Optimizely CMS 12 (EPiServer.Construction): the content factory that creates the model class of a content type.
using System;
using System.Globalization;
using EPiServer.Core;
using EPiServer.DataAbstraction;

namespace EPiServer.Construction
{
    public class BuildingContext
    {
        public BuildingContext(ContentType contentType) { }
        public IContent Parent { get; set; }
        public ContentReference ParentLink { get; set; }
        public ILanguageSelector LanguageSelector { get; set; }
        public bool SetPropertyValues { get; set; }
    }

    public interface IContentFactory
    {
        IContentData CreateContent(ContentType contentType, BuildingContext buildingContext);
    }

    /// <summary>Creates the model instance with its content type, parent link and language.</summary>
    public class ContentFactory : IContentFactory
    {
        public IContentData CreateContent(ContentType contentType, BuildingContext buildingContext)
        {
            // The model is created with Activator and SetPropertyValues is never read, so no
            // default property values are applied. The CMS's factory also builds the content's
            // properties and, when asked, sets their defaults.
            var data = (IContentData)Activator.CreateInstance(contentType.ModelType);
            if (data is IContent content)
            {
                content.ContentTypeID = contentType.ID;
                content.ContentLink = ContentReference.EmptyReference;
                content.ParentLink = buildingContext?.Parent?.ContentLink ?? buildingContext?.ParentLink ?? ContentReference.EmptyReference;
            }
            if (data is ILocalizable localizable)
                localizable.Language = buildingContext?.LanguageSelector?.Language ?? (buildingContext?.Parent as ILocalizable)?.Language ?? LanguageSelector.AutoDetect().Language;
            if (data is IVersionable versionable) versionable.Status = VersionStatus.NotCreated;
            return data;
        }
    }
}
