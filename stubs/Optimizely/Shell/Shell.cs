// Stand-in for Optimizely CMS 12 (EPiServer.Shell): paths, UI descriptors, views and content repository descriptors.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer.Core;

namespace EPiServer.Shell
{
    public static class Paths
    {
        public const string ProtectedRootPath = "/episerver/";

        /// <summary>The URL of a file under a protected module's folder.</summary>
        public static string ToClientResource(string moduleName, string moduleRelativeResourcePath) =>
            ProtectedRootPath + moduleName + "/" + moduleRelativeResourcePath.TrimStart('~', '/');
    }

    public class UIDescriptor
    {
        public UIDescriptor(Type forType) { ForType = forType; }
        public Type ForType { get; }
        public string DefaultView { get; set; }
        public IEnumerable<string> DisabledViews { get; set; } = Array.Empty<string>();
    }

    public class UIDescriptor<T> : UIDescriptor
    {
        public UIDescriptor() : base(typeof(T)) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class UIDescriptorRegistrationAttribute : Attribute { }

    /// <summary>The UI descriptors of the [UIDescriptorRegistration] classes of the loaded assemblies.</summary>
    public class UIDescriptorRegistry
    {
        private readonly Lazy<IReadOnlyList<UIDescriptor>> _descriptors = new Lazy<IReadOnlyList<UIDescriptor>>(() =>
            ShellTypes.WithAttribute<UIDescriptorRegistrationAttribute>().Select(t => (UIDescriptor)Activator.CreateInstance(t)).ToList());

        public IEnumerable<UIDescriptor> UIDescriptors => _descriptors.Value;
    }

    /// <summary>A view of the edit UI for content of a type.</summary>
    public class ViewConfiguration
    {
        public Type ForType { get; protected set; }
        public string Key { get; set; }
        public string Description { get; set; }
        public string LanguagePath { get; set; }
        public string ControllerType { get; set; }
        public string IconClass { get; set; }
        public string ViewType { get; set; }
        public bool HideFromViewMenu { get; set; }
    }

    public class ViewConfiguration<T> : ViewConfiguration
    {
        public ViewConfiguration() { ForType = typeof(T); }
    }

    public interface IContentRepositoryDescriptor
    {
        string Key { get; }
        string Name { get; }
        IEnumerable<ContentReference> Roots { get; }
        IEnumerable<Type> ContainedTypes { get; }
        IEnumerable<Type> LinkableTypes { get; }
        IEnumerable<Type> MainNavigationTypes { get; }
        IEnumerable<Type> CreatableTypes { get; }
        string SearchArea { get; }
    }

    public abstract class ContentRepositoryDescriptorBase : IContentRepositoryDescriptor
    {
        public abstract string Key { get; }
        public abstract string Name { get; }
        public abstract IEnumerable<ContentReference> Roots { get; }
        public virtual IEnumerable<Type> ContainedTypes => Enumerable.Empty<Type>();
        public virtual IEnumerable<Type> LinkableTypes => Enumerable.Empty<Type>();
        public virtual IEnumerable<Type> MainNavigationTypes => Enumerable.Empty<Type>();
        public virtual IEnumerable<Type> CreatableTypes => Enumerable.Empty<Type>();
        public virtual string SearchArea => null;
    }

    /// <summary>The classes of the CMS's assemblies (the host's CmsAssemblies) that carry an attribute.</summary>
    internal static class ShellTypes
    {
        public static IEnumerable<Type> WithAttribute<TAttribute>() where TAttribute : Attribute =>
            Microsoft.Extensions.DependencyInjection.CmsAssemblies.Find().SelectMany(Microsoft.Extensions.DependencyInjection.CmsAssemblies.Types)
                .Where(t => t.IsClass && !t.IsAbstract && t.GetCustomAttribute<TAttribute>(false) != null);
    }
}

namespace EPiServer.Framework.Modules
{
    public interface IModuleResourceResolver
    {
        /// <summary>The URL root of the protected modules (a module's routes start with it and the module's name).</summary>
        string ProtectedRootPath { get; }
    }

    internal class ModuleResourceResolver : IModuleResourceResolver
    {
        public string ProtectedRootPath => EPiServer.Shell.Paths.ProtectedRootPath;
    }
}
