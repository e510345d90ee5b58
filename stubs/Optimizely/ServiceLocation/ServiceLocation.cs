// Stand-in for Optimizely CMS 12 (EPiServer.ServiceLocation): service locator, Injected<T> and [ServiceConfiguration] over Microsoft DI.
using System;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ServiceLocation
{
    public enum ServiceInstanceScope { Transient, Singleton, Scoped }

    public delegate T ServiceAccessor<out T>();

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class ServiceConfigurationAttribute : Attribute
    {
        public ServiceConfigurationAttribute() { }
        public ServiceConfigurationAttribute(Type serviceType) { ServiceType = serviceType; }
        public Type ServiceType { get; set; }
        public ServiceInstanceScope Lifecycle { get; set; } = ServiceInstanceScope.Transient;
    }

    public interface IServiceLocator : IServiceProvider
    {
        TService GetInstance<TService>();
        bool TryGetExistingInstance(Type serviceType, out object instance);
    }

    public static class ServiceLocatorExtensions
    {
        public static bool TryGetExistingInstance<TService>(this IServiceLocator locator, out TService instance)
        {
            var found = locator.TryGetExistingInstance(typeof(TService), out var value);
            instance = found ? (TService)value : default;
            return found;
        }
    }

    /// <summary>The locator over the built container; scoped services come from the current request when there is one.</summary>
    public class ServiceProviderLocator : IServiceLocator
    {
        private readonly IServiceProvider _root;
        public ServiceProviderLocator(IServiceProvider root) { _root = root; }

        private IServiceProvider Provider =>
            (_root.GetService(typeof(Microsoft.AspNetCore.Http.IHttpContextAccessor)) as Microsoft.AspNetCore.Http.IHttpContextAccessor)?.HttpContext?.RequestServices ?? _root;

        public object GetService(Type serviceType) => Provider.GetService(serviceType);
        public TService GetInstance<TService>() => Provider.GetRequiredService<TService>();

        public bool TryGetExistingInstance(Type serviceType, out object instance)
        {
            instance = Provider.GetService(serviceType);
            return instance != null;
        }
    }

    public static class ServiceLocator
    {
        public static IServiceLocator Current { get; private set; }
        public static void SetServiceProvider(IServiceProvider provider) => Current = new ServiceProviderLocator(provider);
    }

    public struct Injected<T> where T : class
    {
        public T Service => ServiceLocator.Current.GetInstance<T>();
        public ServiceAccessor<T> Accessor => () => ServiceLocator.Current.GetInstance<T>();
    }

    /// <summary>Context handed to IConfigurableModule.ConfigureContainer.</summary>
    public class ServiceConfigurationContext
    {
        public ServiceConfigurationContext(IServiceCollection services) { Services = services; }
        public IServiceCollection Services { get; }
    }
}
