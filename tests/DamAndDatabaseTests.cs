// Issues 3 and 4 through the connector's own code: the service wrapper, webhook helper and asset URLs as the client uses
// them against the DAM stand-in, and the EF6 table (on the SQLite stand-in) through the client and its repository.
using Brivenia.Optimizely.Database;
using Brivenia.Optimizely.Database.Repositories;
using Brivenia.Optimizely.Extensions;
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
    private DamServer.DamState Dam => site.Dam.Services.GetRequiredService<DamServer.DamState>();

    [Fact]
    public void AFolderSearchOfTheWrapperAnswersWhatIsInThatFolder()
    {
        var configuration = Client.Configuration;
        var response = Get<BriveniaServiceWrapper>().GetEpiserverAssets<DigiAsset>(episerverMainSearchFolder: configuration.RemoteConfig.MainSearchFolderId,
            sMenu: new List<int> { 103 }, assetType: new List<int> { -1 }, sort: configuration.DefaultSorting, page: 1, limit: 25, languageId: 3).Result;
        var dam = Dam;
        List<int> expected;
        lock (dam) expected = dam.Seed.Assets.Where(a => dam.Folders(a).Contains(103) && a.ChannelFolders.Contains(configuration.RemoteConfig.MainSearchFolderId) && a.ParentAssetId == 0).Select(a => a.AssetId).Order().ToList();
        Assert.NotEmpty(expected);
        Assert.Equal(expected, response.Items.Select(a => a.AssetId).Order());
        Assert.Equal(expected.Count, response.Total);
        Assert.All(response.Items, a => Assert.Contains(103, a.Folders));
    }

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
    public async Task AnAssetUrlAnswersTheAssetsFileInThatFormatAtTheDam()
    {
        var response = await new HttpClient().GetAsync(Client.GenerateAssetUrl("1001", "4", "50036", ".jpg"));
        Assert.Equal("image/jpeg", response.EnsureSuccessStatusCode().Content.Headers.ContentType.MediaType);
    }

    [Fact]
    public void TheFirstLoadStoresTheAssetInTheTableTheNextComesFromItAndDeleteRemovesItsRows()
    {
        var client = Client;
        client.DeleteDatabaseEntry(1009);
        client.RemoveCachedContent(Asset1009);
        var loaded = client.GetContentAsset(Asset1009, languageId: 3);
        var stored = repository.GetBriveniaContentByBaseIdAndType(1009, 0, 3);
        Assert.Equal((1009, loaded.Name), (stored.Data.AssetId, stored.Data.Name));

        stored.Data.Name = "Kept in the table";
        repository.AddBriveniaContent(stored);
        client.RemoveCachedContent(Asset1009);
        Assert.Equal("Kept in the table", client.GetContentAsset(Asset1009, languageId: 3).Name);

        client.DeleteDatabaseEntry(1009);
        client.RemoveCachedContent(Asset1009);
        Assert.Null(repository.GetBriveniaContentByBaseIdAndType(1009, 0, 3));
    }

    [Fact]
    public void TruncateEmptiesTheTableAndReseedsItsIdentity()
    {
        var client = Client;
        client.RemoveCachedContent(Asset1009);
        client.GetContentAsset(Asset1009, languageId: 3);
        client.TruncateDatabase();
        using (var db = new BriveniaDatabaseContext()) Assert.Empty(db.BriveniaContent);

        client.RemoveCachedContent(Asset1009);
        client.GetContentAsset(Asset1009, languageId: 3);
        using (var db = new BriveniaDatabaseContext()) Assert.Equal(1, Assert.Single(db.BriveniaContent).Id);
        client.DeleteDatabaseEntry(1009);
        client.RemoveCachedContent(Asset1009);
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
