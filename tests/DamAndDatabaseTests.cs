// The connector's own code against the DAM and the database: the webhook helper as the client uses it, and the EF6
// table's migration as the database initializer applies it.
using Brivenia.Optimizely.Database;
using Brivenia.Optimizely.Database.Repositories;
using Brivenia.Optimizely.Helpers;
using Brivenia.Optimizely.Helpers.Internal;
using Brivenia.Optimizely.Models.Internal;
using EPiServer.Core;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Brivenia.Optimizely.Tests;

[Collection("site")]
public class DamAndDatabaseTests(SiteFixture site)
{
    private static readonly ContentReference Asset1009 = new(1009, "DIGI");
    private readonly DefaultBriveniaContentRepository<DigiAsset> repository = new();
    private T Get<T>() => site.Site.Services.GetRequiredService<T>();
    private BriveniaClient Client => (BriveniaClient)Get<IBriveniaClient>();

    [Fact]
    public void TheWebhookHelperListsTheDamsEndpointsOnlyWithAValidAccessKey()
    {
        var endpoints = BriveniaWebhookHelper.GetAllEndpoints(Client, Get<BriveniaServiceWrapper>().AccessKey).ListOfEndpoints;
        var endpoint = Assert.Single(endpoints, e => e.Name == "Episerver-" + Client.Configuration.BriveniaWebhook.Guid);
        Assert.Equal(site.SiteUrl + "episerver/brivenia/BriveniaWebhook/Update", endpoint.EndpointUrl);
        Assert.Equal(new[] { 1 }, endpoint.Subscriptions);
        Assert.Null(BriveniaWebhookHelper.GetAllEndpoints(Client, "no-such-key"));
    }

    [Fact]
    public void TheInitializerRunAgainFindsTheMigrationAppliedAndKeepsTheRows()
    {
        var client = Client;
        client.RemoveCachedContent(Asset1009);
        client.GetContentAsset(Asset1009, languageId: 3);
        using (var db = new BriveniaDatabaseContext())
        {
            db.Database.Initialize(force: true); // what BriveniaDatabaseInit's initializer does on the next start
            Assert.Single(db.Database.SqlQuery<string>("SELECT MigrationId FROM __MigrationHistory").ToList(), id => id.EndsWith("_InitialDatabase"));
        }
        Assert.NotNull(repository.GetBriveniaContentByBaseIdAndType(1009, 0, 3));
        client.DeleteDatabaseEntry(1009);
        client.RemoveCachedContent(Asset1009);
    }
}
