/*
 * Startup module that registers an Entity Framework initializer for the Brivenia database context;
 * its container setup and shutdown hooks do nothing.
 */
using System.Data.Entity;
using Brivenia.Optimizely.Database;
using Brivenia.Optimizely.Database.Migrations;
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace Brivenia.Optimizely.Init;

[ModuleDependency(typeof(InitializationModule))]
public class BriveniaDatabaseInit : IConfigurableModule
{
    public void ConfigureContainer(ServiceConfigurationContext context)
    {
    }

    public void Initialize(InitializationEngine context)
    {
        // With this initializer, the first use of BriveniaDatabaseContext applies pending
        // migrations from the given Configuration, bringing the schema to the latest version.
        System.Data.Entity.Database.SetInitializer(new MigrateDatabaseToLatestVersion<BriveniaDatabaseContext, Database.Migrations.Configuration>());
    }

    public void Uninitialize(InitializationEngine context)
    {
    }
}
