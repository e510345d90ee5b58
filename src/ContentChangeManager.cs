using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer;
using EPiServer.Cms.Shell.UI.Rest;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Framework.Localization;
using EPiServer.Framework.Serialization;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Validation;
using EPiServer.Web;
using EPiServer.Cms.Shell.Service;
using EPiServer.Core;
using Brivenia.Optimizely.Models.Media;

// Override ContentChangeManager implementation as IBriveniaContent is a Media content (implements IContentMedia), and the system will drop "." from names
// We need to make sure that IBriveniaContent isn't dropping "."
namespace Brivenia.Optimizely
{
    /// <summary>
    /// Registered as the IContentChangeManager implementation in place of the default.
    /// </summary>
    [ServiceConfiguration(typeof(IContentChangeManager))]
    public class BriveniaContentChangeManager : ContentChangeManager
    {
        /// <summary>
        /// FirstOrDefault checks these in list order, so ContentFolder wins over IContentMedia when
        /// content matches both.
        /// </summary>
        private static readonly IEnumerable<Type> _uniqueNameTypes = new List<Type>()
        {
            typeof(ContentFolder),
            typeof(IContentMedia),
        };

        public BriveniaContentChangeManager(IContentRepository contentRepository, IContentTypeRepository contentTypeRepository, IValidationService validationService, PropertyResolver propertyResolver, IObjectSerializerFactory serializerFactory, IMetaDataResolver metaDataResolver, LocalizationService localizationService, IPropertyDefinitionRepository propertyDefinitionRepository, ContentAssetHelper contentAssetHelper, ISiteDefinitionRepository siteDefinitionRepository, PermissionService permissionService, IContentService contentService, IContentLanguageAccessor IContentLanguageAccessor, ServiceAccessor<SiteDefinition> currentSiteDefinition, IStatusTransitionEvaluator statusTransitionEvaluator, LanguageSelectorFactory languageSelectorFactory) : base(contentRepository, contentTypeRepository, validationService, propertyResolver, serializerFactory, metaDataResolver, propertyDefinitionRepository, localizationService, contentAssetHelper, siteDefinitionRepository, permissionService, contentService, IContentLanguageAccessor, currentSiteDefinition, statusTransitionEvaluator, languageSelectorFactory)
        {
        }

        protected override bool EnsureUniqueName(IContent content, out Type baseType)
        {
            // An out parameter must be assigned before any return, so this runs ahead of the early
            // exit. It is null when content matches neither listed type. The base call below
            // assigns it again.
            baseType = _uniqueNameTypes.FirstOrDefault(uniqueNameType => uniqueNameType.IsInstanceOfType(content));

            if (content is IBriveniaContent)
            {
                // Returning false here keeps IBriveniaContent out of the base unique-name
                // handling, while baseType still reports its matched type.
                return false;
            }

            return base.EnsureUniqueName(content, out baseType);
        }
    }
}
