// Stand-in for Optimizely CMS 12 (EPiServer.ServiceLocation): service locator, Injected<T> and [ServiceConfiguration] over Microsoft DI.
using System;
using System.Collections.Generic;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.ServiceLocation
{
    public enum ServiceInstanceScope { Transient, Singleton, Scoped, HttpContext = Scoped, Hybrid = Scoped }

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
        object GetInstance(Type serviceType);
        TService GetInstance<TService>();
        IEnumerable<TService> GetAllInstances<TService>();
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
        public object GetInstance(Type serviceType) => Provider.GetRequiredService(serviceType);
        public TService GetInstance<TService>() => (TService)GetInstance(typeof(TService));
        public IEnumerable<TService> GetAllInstances<TService>() => Provider.GetServices<TService>();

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
        private T _service;
        public Injected(T service) { _service = service; }
        public T Service => _service ?? ServiceLocator.Current.GetInstance<T>();
        public ServiceAccessor<T> Accessor { get { var service = _service; return () => service ?? ServiceLocator.Current.GetInstance<T>(); } }
    }

    /// <summary>Context handed to IConfigurableModule.ConfigureContainer.</summary>
    public class ServiceConfigurationContext
    {
        public ServiceConfigurationContext(IServiceCollection services) { Services = services; }
        public IServiceCollection Services { get; }
    }
}
