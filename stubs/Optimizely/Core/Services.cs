// Stand-in for Optimizely CMS 12 (EPiServer.Core and neighbours): services the connector's classes take in their constructors (plain; none of the connector's work passes through them).
using System.Collections.Generic;
using EPiServer.Core;

namespace EPiServer.Core
{
    public class CategoryList : List<int>
    {
        public bool IsEmpty => Count == 0;
    }

    /// <summary>
    /// These types have no members here, unlike the CMS's classes, so only their construction and
    /// registration can be used.
    /// </summary>
    public class PropertyResolver { }
    public class ContentAssetHelper { }
    public class IdentityMappingService { }
    public interface IStatusTransitionEvaluator { }
    public class StatusTransitionEvaluator : IStatusTransitionEvaluator { }
}

namespace EPiServer.Core.Routing.Internal
{
    /// <summary>The cache of content URLs (URLs are computed on each call here, so nothing is kept).</summary>
    public interface IContentUrlCache
    {
        void Remove(ContentReference contentLink);
    }

    public class ContentUrlCache : IContentUrlCache
    {
        public void Remove(ContentReference contentLink) { }
    }
}

namespace EPiServer.DataAbstraction
{
    public interface IPropertyDefinitionRepository { }
    public class PropertyDefinitionRepository : IPropertyDefinitionRepository { }
}

namespace EPiServer.Validation
{
    public interface IValidationService { }
    public class ValidationService : IValidationService { }
}

namespace EPiServer.Framework.Serialization
{
    public interface IObjectSerializerFactory { }
    public class ObjectSerializerFactory : IObjectSerializerFactory { }
}

namespace EPiServer.Data
{
    public class Identity { }
}

namespace EPiServer.Data.Dynamic
{
    public interface IDynamicData
    {
        EPiServer.Data.Identity Id { get; set; }
    }

    [System.AttributeUsage(System.AttributeTargets.Property)]
    public class EPiServerDataIndexAttribute : System.Attribute { }
}

namespace EPiServer.Web.Routing
{
    public class EditUrlResolver
    {
        public virtual string GetEditViewUrl(ContentReference contentLink) => EPiServer.Editor.PageEditing.GetEditUrl(contentLink);
    }
}
