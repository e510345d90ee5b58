/*
 * Registers the Brivenia DAM integration with the service container. Options are filled first by
 * the caller's setup action and then from the "Brivenia" configuration section. The registrations
 * then add the blob provider, the Brivenia client services made from those options, and the
 * wrapper and client singletons. Last come a console logger and the TinyMCE media-format plugin
 * with its toolbar button. The Brivenia module is also added to the protected module list once.
 */
using System;
using System.Linq;
using Brivenia.Optimizely.BlobHandling;
using Brivenia.Optimizely.Configuration;
using EPiServer.Cms.TinyMce.Core;
using EPiServer.Shell.Modules;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Brivenia.Optimizely.TinyMce;

namespace Brivenia.Optimizely.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddBriveniaDAM(this IServiceCollection services)
        {
            // Uses an empty setup action, so the options come from configuration alone.
            return services.AddBriveniaDAM(_ => { });
        }

        public static IServiceCollection AddBriveniaDAM(this IServiceCollection services, Action<DAMIntegrationConfiguration> setupAction)
        {
            services.AddModule();
            services.AddOptions<DAMIntegrationConfiguration>().Configure<IConfiguration>((options, configuration) =>
            {
                setupAction(options);
                // Binding runs after setupAction, so any key present in the "Brivenia" section
                // overrides what the setup action set.
                configuration.GetSection("Brivenia").Bind(options);
            });
            
            services.AddBlobProvider<BriveniaBlobProvider>(name: "brivenia");
            services.AddTransient<BriveniaBlobHttpHandler>();

            // Builds a temporary provider to read the connection settings now, because AddBrivenia
            // needs them during registration. Only registrations made before this line are seen
            // here.
            var settingsOptions = services.BuildServiceProvider().GetService<IOptions<DAMIntegrationConfiguration>>();
            var result = services.AddBrivenia(settingsOptions.Value.Connection);

            // Exposes the resolved options value directly, so consumers can inject
            // DAMIntegrationConfiguration without IOptions.
            services.AddSingleton(sp => sp.GetRequiredService<IOptions<DAMIntegrationConfiguration>>().Value);
            services.AddSingleton(typeof(BriveniaClientConfiguration));
            services.AddSingleton(typeof(BriveniaServiceWrapper));
            services.AddSingleton(typeof(IBriveniaClient), typeof(BriveniaClient));

            // An open generic registration, so each ILogger<T> resolves to a ConsoleLogger<T> for
            // the same T.
            services.AddSingleton(typeof(Logging.ILogger<>), typeof(Logging.ConsoleLogger<>));

            // Register as Editor plugin, must be done ater the Brivenia.Dam.Client.Epi nuget has be loaded.
            services.Configure<TinyMceConfiguration>(config =>
                config.Default()
                    .AddBriveniaMediaFormatSelector()
                    .AppendToolbar("digi-image-tools")
            );

            return result;
        }

        private static void AddModule(this IServiceCollection services)
        {
            services.Configure<ProtectedModuleOptions>(
                pm =>
                {
                    // The name is matched ignoring case, so an entry that already exists under any
                    // casing is not added twice.
                    if (!pm.Items.Any(i => i.Name.Equals("Brivenia", StringComparison.OrdinalIgnoreCase)))
                    {
                        pm.Items.Add(new ModuleDetails { Name = "Brivenia" });
                    }
                });
        }
    }
}
