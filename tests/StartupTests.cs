// Set-up and start-up: what the example site's start did, read from its container, the host and the DAM.
using Brivenia.Optimizely.BlobHandling;
using Brivenia.Optimizely.Configuration;
using Brivenia.Optimizely.Extensions;
using Brivenia.Optimizely.Helpers.Internal;
using EPiServer.Cms.TinyMce.Core;
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using EPiServer.Notification;
using EPiServer.Shell.Modules;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace Brivenia.Optimizely.Tests;

[Collection("site")]
public class StartupTests(SiteFixture site)
{
    /// <summary>
    /// Resolves from the running site's root container; GetRequiredService throws for an
    /// unregistered type, so each lookup also checks that set-up registered it.
    /// </summary>
    private T Get<T>() => site.Site.Services.GetRequiredService<T>();

    [Fact]
    public void SetUpRegistersWhatAddBriveniaDAMNamesWithOptionsFromConfiguration()
    {
        var options = Get<IOptions<DAMIntegrationConfiguration>>().Value;
        // The options value and the directly resolved configuration must be one instance, not two
        // copies bound separately.
        Assert.Same(options, Get<DAMIntegrationConfiguration>());
        // Comparing tuples checks all five values in one assertion and prints both tuples on
        // failure; SiteUrl must equal what StartSite put in the environment before the site
        // started.
        Assert.Equal((true, "Brivenia", "8f2b6c1e-4d3a-4e5f-9a8b-7c6d5e4f3a2b", site.SiteUrl, 2), (options.AutoAttach, options.AutoAttachName, options.BriveniaWebhook.Guid, options.BriveniaWebhook.SiteUrl, options.RoleMappings.Count));
        Assert.Equal((site.DamUrl, "admin"), (Get<BriveniaConnection>().BaseUrl, Get<BriveniaConnection>().Username));
        // IsType returns the instance it checked, and Same compares it with a second resolution,
        // so the client must be one shared instance as well as a BriveniaClient.
        Assert.Same(Get<IBriveniaClient>(), Assert.IsType<BriveniaClient>(Get<IBriveniaClient>()));
        // The blob provider name "brivenia" must map to the BriveniaBlobProvider type in the
        // registered provider options.
        Assert.Equal(typeof(BriveniaBlobProvider), Get<IOptions<BlobProviderOptions>>().Value.Providers["brivenia"]);
        var tinyMce = Get<IOptions<TinyMceConfiguration>>().Value.Default();
        Assert.True(tinyMce.ExternalPlugins.ContainsKey("digi-image-tools") && tinyMce.Toolbar.Contains("digi-image-tools"));
        Assert.Single(Get<IOptions<ProtectedModuleOptions>>().Value.Items, m => m.Name == "Brivenia");
    }

    [Fact]
    public async Task StartUpAttachesTheProviderUnderTheEntryFolderInitializesTheClientAndRegistersTheWebhook()
    {
        // The client signs in as "editor" by default, so the host query sees the block folder's
        // children as an editor would.
        var blocks = await site.Json(site.Client(), "/host/query/getchildren?referenceId=" + ContentReference.GlobalBlockFolder);
        var entry = Assert.Single(blocks.AsArray(), c => (string)c["name"] == "Brivenia");
        // The attached folder must be the entry point of the provider registered under "DIGI".
        Assert.Equal((string)entry["contentLink"], Get<IContentProviderManager>().GetProvider("DIGI").EntryPoint.ToString());

        var client = (BriveniaClient)Get<IBriveniaClient>();
        Assert.True(client.ConnectionStatus);
        // Order() sorts the language codes, so the check does not depend on the order in which the
        // DAM answered.
        Assert.Equal(new[] { "da", "en" }, client.Languages.Select(l => l.LanguageShort).Order());
        Assert.Equal(new[] { 50040, 50042 }, client.Configuration.MediaFormats.Select(f => f.MediaFormatId));
        Assert.Equal(new[] { "Wide", "Square", "Portrait" }, client.Configuration.Crops.Select(c => c.CropName));
        Assert.NotEmpty(client.Configuration.SortFields);
        // The same folder reference under keys built with 3 and with 1 holds two different names,
        // so the cache keeps one entry per key.
        Assert.Equal(("Campaigns", "Kampagner"), (client.Folders[new ContentReference(-102, "DIGI").ToCacheKey(3)].Name, client.Folders[new ContentReference(-102, "DIGI").ToCacheKey(1)].Name));
        Assert.Equal(new[] { "Campaigns", "Brand" }, client.ParentFolders[new ContentReference(-101, "DIGI").ToCacheKey(3)].Select(f => f.Name));

        var dam = site.Dam.Services.GetRequiredService<DamServer.DamState>();
        var endpoint = Assert.Single(dam.Endpoints, e => e.Name == "Episerver-" + client.Configuration.BriveniaWebhook.Guid);
        Assert.Equal((site.SiteUrl + "episerver/brivenia/BriveniaWebhook/Update", client.Configuration.BriveniaWebhook.Guid), (endpoint.Url, endpoint.HeaderOptions["Authorization"]));
        // The DAM stand-in is version 5.4.0: the version the connector needs, no notification.
        Assert.DoesNotContain(Get<DefaultNotifier>().Messages, m => m.Subject == "Brivenia version check");
    }
}

/// <summary>Start-up against other DAMs: each test starts its own DAM stand-in and sites (after the "site" collection stopped its own).</summary>
public sealed class RestartTests : IAsyncLifetime
{
    /// <summary>
    /// Only StartDam and StartSite are called on this instance; its InitializeAsync never runs, so
    /// its own Dam and Site stay unset and each test disposes its site through using.
    /// </summary>
    private readonly SiteFixture starter = new();
    /// <summary>
    /// Stays null in a test that starts no DAM, which is why DisposeAsync returns early.
    /// </summary>
    private WebApplication dam;

    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        if (dam == null) return;
        await dam.StopAsync();
        await dam.DisposeAsync();
    }

    [Fact]
    public async Task TheNextStartFindsTheWebhookEndpointAndRegistersNoOther()
    {
        dam = await starter.StartDam();
        // The first start registers the webhook endpoint and is disposed at once; the second start
        // then runs against a DAM that already has it.
        starter.StartSite().Dispose();
        using var site = starter.StartSite();
        var client = site.Services.GetRequiredService<IBriveniaClient>();
        // After two starts the DAM still holds one endpoint.
        Assert.Single(dam.Services.GetRequiredService<DamServer.DamState>().Endpoints);
        // What the start decided: the endpoint is there, so nothing is created (a second creation would be refused and answer false).
        Assert.True(BriveniaWebhookHelper.SetupConnection(client, site.Services.GetRequiredService<BriveniaServiceWrapper>().AccessKey));
    }

    [Fact]
    public async Task ADamOlderThan54GivesAnEditorNotification()
    {
        dam = await starter.StartDam("--Dam:Version", "5.3.0");
        using var site = starter.StartSite();
        var notification = Assert.Single(site.Services.GetRequiredService<DefaultNotifier>().Messages, m => m.Subject == "Brivenia version check");
        Assert.Contains("5.3.0", notification.Content);
        Assert.Contains("WebEditors", notification.Recipients.Select(r => r.UserName));
    }

    [Fact]
    public async Task WithoutAutoAttachTheConfiguredProviderIsUsed()
    {
        dam = await starter.StartDam();
        // Double underscores in environment variable names become configuration section
        // separators, so these keys switch off auto-attach and describe one content provider.
        var settings = new Dictionary<string, string>
        {
            ["Brivenia__AutoAttach"] = "false",
            ["EPiServer__Cms__ContentProviders__0__Name"] = "DIGI",
            ["EPiServer__Cms__ContentProviders__0__Type"] = typeof(BriveniaContentProvider).AssemblyQualifiedName,
            ["EPiServer__Cms__ContentProviders__0__EntryPoint"] = ContentReference.GlobalBlockFolder.ToString()
        };
        // Set before StartSite, since the connector reads its options while services are
        // registered.
        foreach (var setting in settings) Environment.SetEnvironmentVariable(setting.Key, setting.Value);
        try
        {
            using var site = starter.StartSite();
            Assert.Equal(ContentReference.GlobalBlockFolder, BriveniaContentProvider.GetEntryPoint());
            var folders = await starter.Json(starter.Client(), $"/host/query/getchildren?referenceId={ContentReference.GlobalBlockFolder}&typeIdentifiers=episerver.core.contentfolder");
            Assert.Contains(folders.AsArray(), f => (string)f["name"] == "Marketing");
            Assert.DoesNotContain(folders.AsArray(), f => (string)f["name"] == "Brivenia");
        }
        finally
        {
            // Cleared in finally, even after a failed assertion, so sites started later in the
            // same process do not inherit these settings.
            foreach (var setting in settings) Environment.SetEnvironmentVariable(setting.Key, null);
        }
    }

    [Fact]
    public async Task WithTheDamDownTheSiteStartsAndTheClientReportsTheConnectionDown()
    {
        // No DAM is started here, so the site points at DamUrl, where nothing listens.
        using var site = starter.StartSite();
        Assert.False(((BriveniaClient)site.Services.GetRequiredService<IBriveniaClient>()).ConnectionStatus);
        // The entry folder is still served by the site although the DAM is unreachable.
        var entry = await starter.Json(starter.Client(), "/host/content/" + BriveniaContentProvider.GetEntryPoint());
        Assert.Equal("Brivenia", (string)entry["name"]);
        Assert.Contains(site.Services.GetRequiredService<DefaultNotifier>().Messages, m => m.Subject == "Brivenia connection lost");
    }
}
