/*
 * Initialization module that runs after the EPiServer web initialization module. It hands startup
 * and shutdown to EventHelper, passing the initialization engine each time.
 */
using EPiServer.Events;
using EPiServer.Events.Clients;
using EPiServer.Events.Clients.Internal;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Framework.Modularity;
using EPiServer.ServiceLocation;

namespace Brivenia.Optimizely.Helpers.Internal
{
    [InitializableModule, ModuleDependency(typeof(EPiServer.Web.InitializationModule))]
    public class EventRegistryInitialization : IInitializableModule
    {
        public Injected<EventRegistry> EventRegistry { get; set; }

        public void Initialize(InitializationEngine context)
        {
            EventHelper.Initialize(context);
        }

        public void Uninitialize(InitializationEngine context)
        {
            EventHelper.Uninitialize(context);
        }
    }
}
