// Stand-in for Optimizely CMS 12 (EPiServer.DataAbstraction): content types, found from the model classes of the loaded assemblies.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer.Core;

namespace EPiServer.DataAbstraction
{
    public class ContentType
    {
        public int ID { get; set; }
        public string Name { get; set; }
        public Type ModelType { get; set; }
    }

    public interface IContentTypeRepository<T> where T : ContentType
    {
        T Load(int id);
        T Load(string name);
        T Load(Type modelType);
    }

    public interface IContentTypeRepository : IContentTypeRepository<ContentType> { }

    /// <summary>A content type for every concrete IContentData class.</summary>
    public class DefaultContentTypeRepository : IContentTypeRepository
    {
        private readonly List<ContentType> _types = new List<ContentType>();

        public DefaultContentTypeRepository()
        {
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic).SelectMany(SafeTypes)
                         .Where(t => t.IsClass && !t.IsAbstract && typeof(IContentData).IsAssignableFrom(t)).OrderBy(t => t.FullName))
                Add(type);
        }

        private static IEnumerable<Type> SafeTypes(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        private ContentType Add(Type type)
        {
            // IDs are 1-based positions in the full-name order of the discovered classes, followed
            // by any types added on demand. They can change when classes are added, unlike
            // Optimizely, which keeps content types in its database.
            var contentType = new ContentType { ID = _types.Count + 1, Name = type.Name, ModelType = type };
            _types.Add(contentType);
            return contentType;
        }

        public ContentType Load(int id) { lock (_types) return _types.FirstOrDefault(t => t.ID == id); }
        public ContentType Load(string name) { lock (_types) return _types.FirstOrDefault(t => t.Name == name); }
        public ContentType Load(Type modelType) { lock (_types) return _types.FirstOrDefault(t => t.ModelType == modelType) ?? (typeof(IContentData).IsAssignableFrom(modelType) && !modelType.IsAbstract ? Add(modelType) : null); }
    }
}
