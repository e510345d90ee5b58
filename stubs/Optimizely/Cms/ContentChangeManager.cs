// Stand-in for Optimizely CMS 12 (EPiServer.Cms.Shell.UI.Rest, EPiServer.Cms.Shell.Service): the edit UI's content changes, where folder and media names lose their dots.
using System;
using System.IO;
using System.Linq;
using EPiServer.Cms.Shell.Service;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Framework.Localization;
using EPiServer.Framework.Serialization;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Validation;
using EPiServer.Web;

namespace EPiServer.Cms.Shell.Service
{
    public interface IContentService { }
    internal class ContentService : IContentService { }
}

namespace EPiServer.Cms.Shell.UI.Rest
{
    public interface IMetaDataResolver { }
    internal class MetaDataResolver : IMetaDataResolver { }

    public interface IContentChangeManager
    {
        /// <summary>Saves content as the edit UI does: the name of a folder or media is first made plain (no dots; a media keeps its extension).</summary>
        ContentReference Save(IContent content, SaveAction action);
    }

    public class ContentChangeManager : IContentChangeManager
    {
        private static readonly Type[] UniqueNameTypes = { typeof(ContentFolder), typeof(IContentMedia) };
        private readonly IContentRepository _contentRepository;

        public ContentChangeManager(IContentRepository contentRepository, IContentTypeRepository contentTypeRepository, IValidationService validationService,
            PropertyResolver propertyResolver, IObjectSerializerFactory serializerFactory, IMetaDataResolver metaDataResolver,
            IPropertyDefinitionRepository propertyDefinitionRepository, LocalizationService localizationService, ContentAssetHelper contentAssetHelper,
            ISiteDefinitionRepository siteDefinitionRepository, PermissionService permissionService, IContentService contentService,
            IContentLanguageAccessor contentLanguageAccessor, ServiceAccessor<SiteDefinition> currentSiteDefinition,
            IStatusTransitionEvaluator statusTransitionEvaluator, LanguageSelectorFactory languageSelectorFactory)
        {
            // Only the repository is kept and every other service is ignored, so no validation,
            // permission or language handling happens here before saving, unlike the CMS edit UI,
            // which validates content first.
            _contentRepository = contentRepository;
        }

        public virtual ContentReference Save(IContent content, SaveAction action)
        {
            if (EnsureUniqueName(content, out _)) content.Name = GetNameWithoutDots(content);
            return _contentRepository.Save(content, action);
        }

        protected virtual bool EnsureUniqueName(IContent content, out Type baseType)
        {
            baseType = UniqueNameTypes.FirstOrDefault(t => t.IsInstanceOfType(content));
            return baseType != null;
        }

        /// <summary>The name without dots (a media keeps its extension).</summary>
        private static string GetNameWithoutDots(IContent content)
        {
            var name = content.Name ?? "";
            var extension = content is IContentMedia ? Path.GetExtension(name) : "";
            return name.Substring(0, name.Length - extension.Length).Replace(".", "") + extension;
        }
    }
}
