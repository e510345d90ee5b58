// Stand-in for Optimizely CMS 12 (EPiServer.Shell, EPiServer.Cms.Shell): registration of the edit-UI side's services (called from AddCms).
using EPiServer.Cms.Shell.Service;
using EPiServer.Cms.Shell.UI.Rest;
using EPiServer.Cms.Shell.UI.Rest.Capabilities;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery;
using EPiServer.Framework.Modules;
using EPiServer.Scheduler;
using EPiServer.Shell;
using EPiServer.Shell.ContentQuery;
using EPiServer.Shell.Search;
using EPiServer.Shell.ViewComposition;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Microsoft.Extensions.DependencyInjection
{
    internal static class CmsShellServiceCollectionExtensions
    {
        /// <summary>The shell's registries and services; defaults a [ServiceConfiguration] class may replace are added with TryAdd.</summary>
        internal static void AddCmsShell(this IServiceCollection services)
        {
            services.TryAddSingleton<IModuleResourceResolver, ModuleResourceResolver>();
            services.TryAddSingleton<UIDescriptorRegistry>();
            services.TryAddSingleton<ComponentRegistry>();
            services.TryAddTransient<SearchProvidersManager>();
            services.TryAddSingleton<IContentQueryHelper, ContentQueryHelper>();
            services.TryAddEnumerable(ServiceDescriptor.Transient<IContentQuery, GetChildrenQuery>());
            services.TryAddTransient<ContentQueryResolver>();
            services.TryAddTransient<ContentCapabilityResolver>();
            services.TryAddTransient<ScheduledJobExecutor>();
            services.TryAddTransient<IContentService, ContentService>();
            services.TryAddTransient<IMetaDataResolver, MetaDataResolver>();
            services.TryAddTransient<IContentChangeManager, ContentChangeManager>();
        }
    }
}
