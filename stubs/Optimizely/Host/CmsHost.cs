// Stand-in for Optimizely CMS 12 (EPiServer.Cms.AspNetCore hosting): AddCms() registrations and the start-up call UseCms().
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPiServer;
using EPiServer.Construction;
using EPiServer.Core;
using EPiServer.Core.Routing.Internal;
using EPiServer.DataAbstraction;
using EPiServer.Enterprise;
using EPiServer.Events.Clients;
using EPiServer.Events.Clients.Internal;
using EPiServer.Framework.Blobs;
using EPiServer.Framework.Cache;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Localization;
using EPiServer.Framework.Serialization;
using EPiServer.Notification;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Shell.Modules;
using EPiServer.Validation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using EPiServer.Web.Routing.Matching;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ApplicationParts;
using Microsoft.AspNetCore.Mvc.Razor;
using Microsoft.AspNetCore.Mvc.Razor.Compilation;
using Microsoft.Extensions.Options;

namespace Microsoft.Extensions.DependencyInjection
{
    public static class CmsServiceCollectionExtensions
    {
        /// <summary>The host's services, the edit UI's, every [ServiceConfiguration] class of the loaded assemblies (so later site registrations win), the sign-in and MVC.</summary>
        public static IServiceCollection AddCms(this IServiceCollection services)
        {
            var assemblies = CmsAssemblies.Find();
            services.AddHttpContextAccessor();
            services.AddSingleton<IContentProviderManager, DefaultContentProviderManager>();
            services.AddSingleton<DefaultContentTypeRepository>();
            services.AddSingleton<IContentTypeRepository>(sp => sp.GetRequiredService<DefaultContentTypeRepository>());
            services.AddSingleton<IContentTypeRepository<ContentType>>(sp => sp.GetRequiredService<DefaultContentTypeRepository>());
            services.AddSingleton<IContentFactory, ContentFactory>();
            services.AddSingleton<IUrlSegmentGenerator, UrlSegmentGenerator>();
            services.AddSingleton<IContentSoftLinkRepository, DefaultContentSoftLinkRepository>();
            services.AddSingleton<DefaultContentRepository>();
            services.AddSingleton<IContentRepository>(sp => sp.GetRequiredService<DefaultContentRepository>());
            services.AddSingleton<IContentLoader>(sp => sp.GetRequiredService<DefaultContentRepository>());
            services.AddSingleton<IContentEvents>(sp => sp.GetRequiredService<DefaultContentRepository>());
            services.AddSingleton<MemoryObjectInstanceCache>();
            services.AddSingleton<ISynchronizedObjectInstanceCache>(sp => sp.GetRequiredService<MemoryObjectInstanceCache>());
            services.AddSingleton<IBlobFactory, DefaultBlobFactory>();
            services.AddBlobProvider<FileBlobProvider>(Blob.DefaultProvider);
            services.AddSingleton<ProviderBasedLocalizationService>();
            services.AddSingleton<LocalizationService>(sp => sp.GetRequiredService<ProviderBasedLocalizationService>());
            services.AddSingleton<IUserInterfaceLanguageAccessor, UserInterfaceLanguageAccessor>();
            services.AddSingleton<IContentLanguageAccessor, ContentLanguageAccessor>();
            services.AddSingleton<LanguageSelectorFactory>();
            services.AddSingleton<EventRegistry>();
            services.AddSingleton<IEventRegistry>(sp => sp.GetRequiredService<EventRegistry>());
            services.AddSingleton<DataExporter>();
            services.AddSingleton<IDataExportEvents>(sp => sp.GetRequiredService<DataExporter>());
            services.AddSingleton<DataImporter>();
            services.AddSingleton<IDataImportEvents>(sp => sp.GetRequiredService<DataImporter>());
            services.AddSingleton<DefaultNotifier>();
            services.AddSingleton<INotifier>(sp => sp.GetRequiredService<DefaultNotifier>());
            services.AddSingleton<DefaultUrlResolver>();
            services.AddSingleton<UrlResolver>(sp => sp.GetRequiredService<DefaultUrlResolver>());
            services.AddSingleton<IUrlResolver>(sp => sp.GetRequiredService<DefaultUrlResolver>());
            services.AddSingleton<IContentRouteHelper, ContentRouteHelper>();
            services.AddSingleton<EditUrlResolver>();
            services.AddSingleton<ServiceAccessor<SiteDefinition>>(() => SiteDefinition.Current);
            services.AddSingleton<DefaultSiteDefinitionRepository>();
            services.AddSingleton<ISiteDefinitionRepository>(sp => sp.GetRequiredService<DefaultSiteDefinitionRepository>());
            services.AddSingleton<ISiteDefinitionResolver>(sp => sp.GetRequiredService<DefaultSiteDefinitionRepository>());
            services.AddSingleton<ITemplateResolver, TemplateResolver>();
            services.AddSingleton<IContentUrlCache, ContentUrlCache>();
            services.AddSingleton<PropertyResolver>();
            services.AddSingleton<ContentAssetHelper>();
            services.AddSingleton<IStatusTransitionEvaluator, StatusTransitionEvaluator>();
            services.AddSingleton<IPropertyDefinitionRepository, PropertyDefinitionRepository>();
            services.AddSingleton<IValidationService, ValidationService>();
            services.AddSingleton<IObjectSerializerFactory, ObjectSerializerFactory>();
            services.AddSingleton<PermissionService>();
            services.AddCmsShell();

            foreach (var type in assemblies.SelectMany(CmsAssemblies.Types).Where(t => t.IsClass && !t.IsAbstract))
                foreach (var configuration in type.GetCustomAttributes<ServiceConfigurationAttribute>(false))
                    services.Add(new ServiceDescriptor(configuration.ServiceType ?? type, type, configuration.Lifecycle switch
                    {
                        ServiceInstanceScope.Singleton => ServiceLifetime.Singleton,
                        ServiceInstanceScope.Scoped => ServiceLifetime.Scoped,
                        _ => ServiceLifetime.Transient
                    }));

            var engine = new InitializationEngine(InitializationEngine.FindModuleTypes());
            engine.ConfigureContainer(new ServiceConfigurationContext(services));
            services.AddSingleton(engine);

            services.AddAuthentication(BasicSignInHandler.SchemeName).AddScheme<Microsoft.AspNetCore.Authentication.AuthenticationSchemeOptions, BasicSignInHandler>(BasicSignInHandler.SchemeName, null);
            services.AddAuthorization();
            var mvc = services.AddControllersWithViews();
            foreach (var assembly in assemblies) mvc.PartManager.ApplicationParts.Add(new AssemblyPart(assembly));
            services.AddOptions<RazorViewEngineOptions>().PostConfigure<ApplicationPartManager, IOptions<ProtectedModuleOptions>>(ModuleViews.AddLocations);
            return services;
        }
    }

    /// <summary>The assemblies of the CMS: this one and the loaded (or referenced) ones that reference it.</summary>
    internal static class CmsAssemblies
    {
        public static IList<Assembly> Find()
        {
            var own = typeof(CmsAssemblies).Assembly;
            var seen = new Dictionary<string, Assembly>();
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic));
            while (queue.Count > 0)
            {
                var assembly = queue.Dequeue();
                if (!seen.TryAdd(assembly.GetName().Name, assembly) || IsFramework(assembly.GetName())) continue;
                foreach (var reference in assembly.GetReferencedAssemblies().Where(r => !IsFramework(r) && !seen.ContainsKey(r.Name)))
                {
                    try { queue.Enqueue(Assembly.Load(reference)); }
                    catch (Exception) { }
                }
            }
            return seen.Values.Where(a => a == own || a.GetReferencedAssemblies().Any(r => r.Name == own.GetName().Name)).ToList();
        }

        private static bool IsFramework(AssemblyName name) =>
            name.Name is null || name.Name.StartsWith("System", StringComparison.Ordinal) || name.Name.StartsWith("Microsoft", StringComparison.Ordinal) || name.Name is "netstandard" or "mscorlib" or "EntityFramework";

        public static IEnumerable<Type> Types(Assembly assembly)
        {
            try { return assembly.GetTypes(); }
            catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }
    }

    /// <summary>Views of a protected module: compiled under {project folder}/modules/_protected/{module}/Views/.</summary>
    internal static class ModuleViews
    {
        public static void AddLocations(RazorViewEngineOptions options, ApplicationPartManager parts, IOptions<ProtectedModuleOptions> modules)
        {
            var feature = new ViewsFeature();
            parts.PopulateFeature(feature);
            foreach (var module in modules.Value.Items)
            {
                var marker = $"/modules/_protected/{module.Name}/Views/";
                var roots = feature.ViewDescriptors.Select(v => v.RelativePath).Where(p => p.Contains(marker, StringComparison.OrdinalIgnoreCase))
                    .Select(p => p.Substring(0, p.IndexOf(marker, StringComparison.OrdinalIgnoreCase) + marker.Length)).Distinct(StringComparer.OrdinalIgnoreCase);
                foreach (var root in roots)
                    foreach (var format in new[] { "{1}/{0}.cshtml", "{0}.cshtml" })
                        options.ViewLocationFormats.Add(root + format);
            }
        }
    }
}

namespace Microsoft.AspNetCore.Builder
{
    using Microsoft.Extensions.DependencyInjection;

    public static class CmsApplicationBuilderExtensions
    {
        /// <summary>The host's start-up: service locator, the SQLite stand-in for the CMS database, the initialization engine, sign-in, module and media routes.</summary>
        public static WebApplication UseCms(this WebApplication app)
        {
            ServiceLocator.SetServiceProvider(app.Services);
            EPiServer.Data.Sqlite.SqliteDbConfiguration.Apply(app.Configuration, app.Environment.ContentRootPath);
            app.Services.GetRequiredService<InitializationEngine>().Initialize();
            app.Lifetime.ApplicationStopping.Register(() => app.Services.GetRequiredService<InitializationEngine>().Uninitialize());

            app.UseAuthentication();
            app.UseAuthorization();
            var root = EPiServer.Shell.Paths.ProtectedRootPath.Trim('/');
            foreach (var module in app.Services.GetRequiredService<IOptions<ProtectedModuleOptions>>().Value.Items)
                app.MapControllerRoute("module-" + module.Name, $"{root}/{module.Name}/{{controller}}/{{action=Index}}/{{id?}}");
            app.MapControllers();
            app.MapCmsOperations();
            // Media is served only under the fixed /globalassets prefix, walked from the global
            // block folder; the CMS also serves media under /siteassets and /contentassets and
            // takes the global assets root from the site definition.
            app.MapGet("/globalassets/{**path}", MediaRoute.HandleAsync);
            return app;
        }
    }

    /// <summary>Routes /globalassets/{segments} through the content's route segments and hands media to its blob handler.</summary>
    internal static class MediaRoute
    {
        private static readonly Lazy<IList<(Type Handler, Type ContentType)>> Handlers = new Lazy<IList<(Type, Type)>>(() =>
            CmsAssemblies.Find().SelectMany(CmsAssemblies.Types)
                .Where(t => t.IsClass && !t.IsAbstract && typeof(BlobHttpHandler).IsAssignableFrom(t))
                .SelectMany(t => t.GetInterfaces().Where(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IRenderTemplate<>)).Select(i => (t, i.GetGenericArguments()[0])))
                .ToList());

        public static async System.Threading.Tasks.Task HandleAsync(HttpContext context, string path)
        {
            var loader = context.RequestServices.GetRequiredService<IContentLoader>();
            var selector = LanguageSelector.AutoDetect();
            var segments = (path ?? "").Split('/', StringSplitOptions.RemoveEmptyEntries);
            IContent content = null;
            var current = ContentReference.GlobalBlockFolder;
            var used = 0;
            for (; used < segments.Length; used++)
            {
                var next = loader.GetBySegment(current, Uri.UnescapeDataString(segments[used]), selector);
                if (next == null) break;
                content = next;
                current = next.ContentLink;
            }
            if (content is not IContentMedia)
            {
                context.Response.StatusCode = StatusCodes.Status404NotFound;
                return;
            }
            context.Features.Set<IContentRouteFeature>(new ContentRouteFeature(new RoutedContentData
            {
                Content = content,
                RemainingPath = string.Join("/", segments.Skip(used))
            }));
            var handlerType = Handlers.Value.Where(h => h.ContentType.IsInstanceOfType(content)).Select(h => h.Handler).FirstOrDefault();
            var handler = handlerType == null ? new BlobHttpHandler() : (BlobHttpHandler)ActivatorUtilities.GetServiceOrCreateInstance(context.RequestServices, handlerType);
            await handler.ProcessRequestAsync(context);
        }
    }
}
