// The connector's own code against the DAM and the database: the webhook helper as the client uses it, the service
// wrapper's metadata calls as site code makes them, and the EF6 table's migration as the database initializer applies it.
using Brivenia.Optimizely.Database;
using Brivenia.Optimizely.Database.Repositories;
using Brivenia.Optimizely.Helpers;
using Brivenia.Optimizely.Helpers.Internal;
using Brivenia.Optimizely.Models;
using Brivenia.Optimizely.Models.Internal;
using Brivenia.Optimizely.Models.Internal.BriveniaWebhook;
using EPiServer.Core;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Brivenia.Optimizely.Tests;

/// <summary>
/// The three tests share the "site" collection fixture, so they run against one site host and one
/// DAM. They must leave asset 1009's cache entry and table row as they found them.
/// </summary>
[Collection("site")]
public class DamAndDatabaseTests(SiteFixture site)
{
    private static readonly ContentReference Asset1009 = new(1009, "DIGI");
    private readonly DefaultBriveniaContentRepository<DigiAsset> repository = new();
    /// <summary>
    /// Resolves services from the fixture's running site container, so the tests see the same
    /// singletons that request handling uses.
    /// </summary>
    private T Get<T>() => site.Site.Services.GetRequiredService<T>();
    private IBriveniaClient Client => Get<IBriveniaClient>();

    [Fact]
    public void TheWebhookHelperListsTheDamsEndpointsOnlyWithAValidAccessKey()
    {
        // Passing the wrapper's own access key is the valid case. The list comes straight from the
        // DAM's registered endpoints.
        var endpoints = BriveniaWebhookHelper.GetAllEndpoints(Client, Get<BriveniaServiceWrapper>().AccessKey).ListOfEndpoints;
        // The connector's endpoint is found by the "Episerver-" prefix plus the webhook Guid from
        // the client configuration. Single also fails if that name is registered twice.
        var endpoint = Assert.Single(endpoints, e => e.Name == "Episerver-" + Client.Configuration.BriveniaWebhook.Guid);
        Assert.Equal(site.SiteUrl + "episerver/brivenia/BriveniaWebhook/Update", endpoint.EndpointUrl);
        Assert.Equal(new[] { ChangeType.Delete }, endpoint.Subscriptions);
        // An unknown key answers null, not an empty list.
        Assert.Null(BriveniaWebhookHelper.GetAllEndpoints(Client, "no-such-key"));
    }

    [Fact]
    public async Task SiteCodeReadsTheMetadataOfAssetsAndTheMetafieldsOfAGroupThroughTheWrapper()
    {
        var wrapper = Get<BriveniaServiceWrapper>();
        // One request covers two assets, one field by id and one by Guid, in language 3.
        var metadata = await wrapper.GetMetagroups(new MetadataRequest
        {
            ItemIds = { "1001", "1007" }, fieldItemIds = { "50100" }, fieldItemGuids = { "6afe78b7-3f24-49f3-bf95-24890ea62696" }, languages = { 3 }
        });
        Assert.Equal(new[] { "Text", "Classification" }, metadata.metaGroups.Select(g => g.name));
        // Values are keyed by label id, not metafield id: field 50100 has label 50101, which holds
        // 1001's title below.
        Assert.Equal(new[] { (50100, 50101, 1), (50120, 50121, 2) }, metadata.MetafieldDefs.Select(d => (d.metafieldId, d.labelId, d.groupId)));
        Assert.Contains(metadata.MetafieldValues, v => (v.itemId, v.labelId, v.value) == (1001, 50101, "Harbour at dawn"));
        Assert.Contains(metadata.MetafieldValues, v => v.itemId == 1007 && v.labelId == 50121 && v.value.Contains("manual"));
        // The reply holds no values under label 50102, which is neither requested field's label.
        Assert.DoesNotContain(metadata.MetafieldValues, v => v.labelId == 50102);
        // Distinct makes the check about which fields group 3 has, in first-seen order, not how
        // many entries come back.
        Assert.Equal(new[] { 50210, 50220 }, wrapper.GetMetafieldsByGroupId(3).Select(f => f.MetafieldId).Distinct());
    }

    [Fact]
    public void TheInitializerRunAgainFindsTheMigrationAppliedAndKeepsTheRows()
    {
        var client = Client;
        // Dropping the cache and then loading in language 3 forces a DAM fetch. That fetch writes
        // 1009's row to the table before the initializer runs again.
        client.RemoveCachedContent(Asset1009);
        client.GetContentAsset(Asset1009, languageId: 3);
        using (var db = new BriveniaDatabaseContext())
        {
            db.Database.Initialize(force: true); // what BriveniaDatabaseInit's initializer does on the next start
            // Exactly one history row ends with "_InitialDatabase": the rerun found the migration
            // applied and did not add it again.
            Assert.Single(db.Database.SqlQuery<string>("SELECT MigrationId FROM __MigrationHistory").ToList(), id => id.EndsWith("_InitialDatabase"));
        }
        // The row for base id 1009, type 0, language 3 is still there after the rerun.
        Assert.NotNull(repository.GetBriveniaContentByBaseIdAndType(1009, 0, 3));
        // Cleanup: later tests that load 1009 must start from the DAM, not from this row or the
        // cache.
        client.DeleteDatabaseEntry(1009);
        client.RemoveCachedContent(Asset1009);
    }
}
