// Stand-in for Optimizely CMS 12 (EPiServer.Framework, EPiServer.Framework.Initialization): initialization modules, the initialization engine, argument validation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Modularity;
using EPiServer.ServiceLocation;

namespace EPiServer.Framework
{
    [AttributeUsage(AttributeTargets.Class)]
    public class InitializableModuleAttribute : Attribute { }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ModuleDependencyAttribute : Attribute
    {
        public ModuleDependencyAttribute(params Type[] dependencies) { Dependencies = dependencies; }
        public Type[] Dependencies { get; }
    }

    public static class Validator
    {
        public static void ThrowIfNull(string name, object value)
        {
            if (value == null) throw new ArgumentNullException(name);
        }
    }

    /// <summary>The framework's own start-up step (modules depend on it to run after the framework).</summary>
    [InitializableModule]
    public class FrameworkInitialization : IInitializableModule
    {
        /// <summary>
        /// Empty in this stub, so it serves only as a point for other modules to order after; the
        /// CMS's module of this name carries out the framework's own start-up.
        /// </summary>
        public void Initialize(InitializationEngine context) { }
        public void Uninitialize(InitializationEngine context) { }
    }
}

namespace EPiServer.Web
{
    /// <summary>The CMS's own start-up step (modules depend on it to run after the CMS): attaches the configured content providers.</summary>
    [EPiServer.Framework.InitializableModule, EPiServer.Framework.ModuleDependency(typeof(EPiServer.Framework.FrameworkInitialization))]
    public class InitializationModule : IInitializableModule
    {
        /// <summary>
        /// Only the configured content providers are attached here; the CMS's module of this name
        /// also runs the rest of the CMS's start-up.
        /// </summary>
        public void Initialize(InitializationEngine context) =>
            (context.Locate.Advanced.GetInstance<EPiServer.Core.IContentProviderManager>() as EPiServer.Core.DefaultContentProviderManager)
                ?.AttachConfiguredProviders(context.Locate.Advanced.GetInstance<Microsoft.Extensions.Configuration.IConfiguration>());
        public void Uninitialize(InitializationEngine context) { }
    }
}

namespace EPiServer.Framework.Initialization
{
    public interface IInitializableModule
    {
        void Initialize(InitializationEngine context);
        void Uninitialize(InitializationEngine context);
    }

    public interface IConfigurableModule : IInitializableModule
    {
        void ConfigureContainer(ServiceConfigurationContext context);
    }

    public class ServiceLocationHelper
    {
        public IServiceLocator Advanced => ServiceLocator.Current;
    }

    /// <summary>Runs the modules of the loaded assemblies in [ModuleDependency] order, then raises InitComplete.</summary>
    public class InitializationEngine
    {
        public InitializationEngine(IEnumerable<Type> moduleTypes) { Modules = ModuleDependencySorter.Sort(moduleTypes).Select(t => (IInitializableModule)Activator.CreateInstance(t)).ToList(); }

        public IReadOnlyList<IInitializableModule> Modules { get; }
        public ServiceLocationHelper Locate { get; } = new ServiceLocationHelper();
        public event EventHandler InitComplete;

        /// <summary>The module classes: concrete IInitializableModule types of the assemblies that reference this one.</summary>
        public static IEnumerable<Type> FindModuleTypes()
        {
            // Classes are picked by the interface and a parameterless constructor alone, with no
            // look at [InitializableModule], unlike the CMS, which finds its modules by that
            // attribute or by [ModuleDependency].
            var own = typeof(InitializationEngine).Assembly;
            return AppDomain.CurrentDomain.GetAssemblies()
                .Where(a => !a.IsDynamic && (a == own || a.GetReferencedAssemblies().Any(n => n.Name == own.GetName().Name)))
                .SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
                .Where(t => t.IsClass && !t.IsAbstract && typeof(IInitializableModule).IsAssignableFrom(t) && t.GetConstructor(Type.EmptyTypes) != null)
                .Distinct();
        }

        public void ConfigureContainer(ServiceConfigurationContext context)
        {
            foreach (var module in Modules.OfType<IConfigurableModule>()) module.ConfigureContainer(context);
        }

        public void Initialize()
        {
            foreach (var module in Modules) module.Initialize(this);
            InitComplete?.Invoke(this, EventArgs.Empty);
        }

        public void Uninitialize()
        {
            foreach (var module in Modules.Reverse()) module.Uninitialize(this);
        }
    }
}

namespace EPiServer.Framework.Modularity
{
    /// <summary>Orders module types so each comes after the modules its [ModuleDependency] names (ties by name).</summary>
    public static class ModuleDependencySorter
    {
        public static IList<Type> Sort(IEnumerable<Type> moduleTypes)
        {
            var all = moduleTypes.OrderBy(t => t.FullName, StringComparer.Ordinal).ToList();
            var sorted = new List<Type>();
            var visiting = new HashSet<Type>();
            void Visit(Type type)
            {
                if (sorted.Contains(type) || !visiting.Add(type)) return;
                foreach (var dependency in type.GetCustomAttributes<ModuleDependencyAttribute>(true).SelectMany(a => a.Dependencies))
                    if (all.Contains(dependency)) Visit(dependency);
                sorted.Add(type);
            }
            all.ForEach(Visit);
            return sorted;
        }
    }
}
