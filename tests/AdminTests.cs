/*
 * Checks the connector's admin and edit-side behaviour against the shared site fixture, mostly
 * over HTTP: host endpoints, the module's stores and webhook, and the DAM's own login and delete
 * API. Helpers reach into the site's service provider and a fresh database context to read the
 * table, the object cache and the blob store directly, so each test can check effects that the
 * HTTP answers do not show. The tests share one site through the "site" collection, so each test
 * first puts the state it needs in place: it loads content, stores rows, or deletes a row. It
 * never relies on what an earlier test left.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Brivenia.Optimizely.Database;
using Brivenia.Optimizely.Extensions;
using Brivenia.Optimizely.Helpers;
using Brivenia.Optimizely.Helpers.Internal;
using Brivenia.Optimizely.Jobs;
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using EPiServer.Framework.Cache;
using EPiServer.Scheduler;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Brivenia.Optimizely.Tests;

/// <summary>Webhook, cache admin, scheduled jobs, admin page, REST stores, property helpers, UI parts, publish, export/import, names.
/// Changes state of 1008 (deleted at the DAM), 1001 (its caches) and 1004 (table row, a draft, pages referencing it) only.</summary>
[Collection("site")]
public class AdminTests(SiteFixture site)
{
    /// <summary>
    /// Stores is the prefix for the module's REST stores; for example, Stores +
    /// "translation/GetTranslationsOnDemand" calls the action GetTranslationsOnDemand of the store
    /// named "translation". Webhook is the prefix for the webhook controller's actions.
    /// </summary>
    private const string Stores = "/episerver/brivenia/stores/", Webhook = "/episerver/brivenia/BriveniaWebhook/";
    /// <summary>
    /// Each call opens its own context, so it sees what the site has committed by then. It returns
    /// the table ids of every row whose BaseId is the asset id, and an empty array when there are
    /// none.
    /// </summary>
    private static int[] Rows(int id) { using var db = new BriveniaDatabaseContext(); return db.BriveniaContent.Where(c => c.BaseId == id).Select(c => c.Id).ToArray(); }
    /// <summary>
    /// Adds rows through the site's client directly rather than over HTTP, so no page or publish is
    /// needed.
    /// </summary>
    private void StoreRows(params int[] ids) => site.Site.Services.GetRequiredService<IBriveniaClient>().AddContentToDb(ids.ToList());
    /// <summary>
    /// Null means the asset is not in the site's object cache. The key is built from the asset's
    /// content reference in the same way each time, so every call looks at the same entry.
    /// </summary>
    private object Cached(int id) => site.Site.Services.GetRequiredService<ISynchronizedObjectInstanceCache>().Get(id.GetReferenceFromAssetId().ToCacheKey(3));
    /// <summary>
    /// The body defaults to an empty JSON object and the user defaults to admin. Callers pass
    /// "editor" where the test is about editor rights.
    /// </summary>
    private Task<JsonNode> Post(string path, object body = null, string user = "admin") => site.Json(site.Client(user), path, body ?? "{}");
    /// <summary>Reads the asset's file, so that its copy is stored in the site's blobs, and answers that copy.</summary>
    private Blob StoredFile(int id)
    {
        // The media is loaded through the site's content loader, so the file belongs to the
        // content item as the site resolves it.
        var file = site.Site.Services.GetRequiredService<IContentLoader>().Get<MediaData>(id.GetReferenceFromAssetId()).BinaryData;
        using (file.OpenRead()) { }
        // The parts read from the file's blob id rebuild the URI of the site's stored copy. The
        // copy is looked up by that URI in the site's blob factory.
        var info = BriveniaUrlHelper.ExtractAssetInfo(file.ID);
        var stored = site.Site.Services.GetRequiredService<IBlobFactory>().GetBlob(BlobHelper.GenerateEpiBlobUriWithUniqueAssetIdentifier(info.AssetId, info.MediaFormat, info.Ext, info.AssetType));
        // Opening the copy once makes the helper fail here if no copy was stored. Once the copy is
        // deleted, opening it throws an IOException (see the reset test).
        using (stored.OpenRead()) { }
        return stored;
    }

    /// <summary>
    /// Creates a StandardPage named Uses{assetId} under the start page, with Image set to the DAM
    /// reference, and returns its content link. For example, Page(1008, "Publish") publishes
    /// "Uses1008" with Image "1008__DIGI". The action is passed through as given, such as Save or
    /// Publish.
    /// </summary>
    private async Task<string> Page(int assetId, string action) =>
        (string)(await Post($"/host/content/{ContentReference.StartPage}/create?type=StandardPage&name=Uses{assetId}&action={action}", new { Image = assetId + "__DIGI" }))["contentLink"];

    [Fact]
    public async Task AnAssetDeletedAtTheDamIsReportedWhereUsedAndLeavesTableAndCache()
    {
        // The published page is the usage that the deletion notification must name later.
        await Page(1008, "Publish");
        // This load, together with the published page, is meant to put 1008 in the cache and the
        // table, so that Gone is false before the delete.
        await site.Json(site.Client(), "/host/content/1008__DIGI");
        bool Gone() => Rows(1008).Length == 0 && Cached(1008) == null;
        Assert.False(Gone());
        // This is a plain client on the DAM fixture's URL, not a site client, because the delete
        // must start at the DAM.
        var dam = new HttpClient { BaseAddress = new Uri(site.DamUrl) };
        // The DAM's admin login answers an AccessKey, and the delete call passes it as a query
        // argument.
        var key = (string)(await (await dam.PostAsJsonAsync("briveniacore/authservice/api/login", new { Username = "admin", Password = "admin" })).Content.ReadFromJsonAsync<JsonNode>())!["AccessKey"];
        var deleted = await (await dam.DeleteAsync("api/assets/1008?accesskey=" + key)).Content.ReadFromJsonAsync<JsonNode>();
        // The DAM's answer lists the webhook calls it made. The first one must have had status 200
        // from the site.
        Assert.Equal(200, (int)deleted!["Notified"]![0]!["Status"]!);
        // Gone is re-checked through SiteFixture.Eventually rather than asserted once.
        await SiteFixture.Eventually(Gone);
        var notifications = await site.Json(site.Client(), "/host/notifications");
        // Both texts must appear in one notification: the deleted asset's id and the name of the
        // page created at the start.
        Assert.Contains(notifications.AsArray(), n => ((string)n!["content"]).Contains("The asset 1008 has been deleted") && ((string)n["content"]).Contains("Uses1008"));
        // After the deletion, the asset itself answers 404 on the site.
        Assert.Equal(HttpStatusCode.NotFound, (await site.Client().GetAsync("/host/content/1008__DIGI")).StatusCode);
    }

    [Fact]
    public async Task TheWebhookAnswersOnlyTheDamsGuidAndPing()
    {
        // Posts the body to the Update action, adding the Authorization header only when one is
        // given. Every webhook call here uses the client made with a null user.
        async Task<HttpStatusCode> Update(string authorization, string body)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, Webhook + "Update") { Content = new StringContent(body) };
            if (authorization != null) request.Headers.TryAddWithoutValidation("Authorization", authorization);
            return (await site.Client(null).SendAsync(request)).StatusCode;
        }
        // The body is well formed, so the first two calls differ only in their authorization.
        const string notification = "{\"ChangeType\":1,\"Data\":{\"ItemId\":1010,\"AssetId\":1010}}";
        // No header and a GUID other than the configured one both answer 401.
        Assert.Equal(HttpStatusCode.Unauthorized, await Update(null, notification));
        Assert.Equal(HttpStatusCode.Unauthorized, await Update("8f2b6c1e-0000-0000-0000-000000000000", notification));
        // With the configured GUID, the header passes and the body "null" answers 404, not 401.
        Assert.Equal(HttpStatusCode.NotFound, await Update(site.Site.Services.GetRequiredService<IBriveniaClient>().Configuration.BriveniaWebhook.Guid, "null"));
        // Ping needs no Authorization header and answers 200 to a GET.
        Assert.Equal(HttpStatusCode.OK, (await site.Client(null).GetAsync(Webhook + "Ping")).StatusCode);
    }

    [Fact]
    public async Task AnEditorClearsTheDataBlobAndTableCachesOfAnAsset()
    {
        // Loading and then storing fills the cache and the table, and the two asserts below prove
        // that both were filled before the delete.
        await site.Json(site.Client(), "/host/content/1001__DIGI");
        StoreRows(1001);
        Assert.NotNull(Cached(1001));
        Assert.NotEmpty(Rows(1001));
        // The editor sends all three flags at once; each of the three stores is then checked on
        // its own.
        var answer = await Post("/episerver/brivenia/BriveniaCache/DeleteCache", new { AssetIds = new[] { 1001 }, DataCache = true, BlobCache = true, DatabaseCache = true }, "editor");
        Assert.True((bool)answer["success"]);
        Assert.Null(Cached(1001));
        Assert.Empty(Rows(1001));
        // Reloading fills the cache again, so DeleteAllCache with only DataCache has an entry to
        // remove.
        await site.Json(site.Client(), "/host/content/1001__DIGI");
        Assert.True((bool)(await Post("/episerver/brivenia/BriveniaCache/DeleteAllCache", new { DataCache = true }, "editor"))["success"]);
        Assert.Null(Cached(1001));
    }

    [Fact]
    public async Task DeleteCacheWithoutIdsAnswersTheError()
    {
        var answer = await Post("/episerver/brivenia/BriveniaCache/DeleteCache", new { AssetIds = Array.Empty<int>(), DataCache = true }, "editor");
        // The whole JSON string is compared, so the property order and the absence of other fields
        // are checked too.
        Assert.Equal("{\"success\":false,\"error\":\"No assetIds found\"}", answer.ToJsonString());
    }

    [Fact]
    public async Task TheAdminRunsTheResetJobsAndResetDatabaseEmptiesAndReseedsTheTable()
    {
        // Runs the job as admin through the host and compares the message it answers.
        async Task Run(string job, string message) => Assert.Equal(message, (string)(await site.Json(site.Client("admin"), "/host/jobs/" + job, method: HttpMethod.Post))["message"]);
        // Loading first gives ResetAllJob a cache entry to clear.
        await site.Json(site.Client(), "/host/content/1001__DIGI");
        await Run("ResetAllJob", "Successfully reset all Brivenia content (blobs, cache and database entries)");
        Assert.Null(Cached(1001));
        // StoredFile loads 1001 again and stores its copy. After this the cache entry is back, and
        // ResetBlobsJob removes the copy but not that entry.
        var stored = StoredFile(1001);
        await Run("ResetBlobsJob", "Successfully cleaned Brivenia blobs.");
        Assert.ThrowsAny<IOException>(() => stored.OpenRead());
        Assert.NotNull(Cached(1001));
        await Run("ResetCacheJob", "Successfully reset cache");
        Assert.Null(Cached(1001));
        // Two rows are stored, so the reset must empty the whole table, not one asset's rows.
        StoreRows(1004, 1003);
        await Run("ResetDatabaseJob", "Successfully reset the database table BriveniaContentItems");
        using (var db = new BriveniaDatabaseContext()) Assert.Empty(db.BriveniaContent);
        StoreRows(1004);
        // The new row's id is 1, so the reset starts the table's ids again rather than only
        // deleting its rows.
        Assert.Equal(new[] { 1 }, Rows(1004));
    }

    [Fact]
    public async Task AStoppedResetJobDeletesNoMoreBlobsCacheOrRows()
    {
        await site.Json(site.Client(), "/host/content/1001__DIGI");
        StoreRows(1001);
        var stored = StoredFile(1001);
        // The jobs are created directly, not from the host, and Stop is called before Execute.
        // Execute then answers the stop message at once.
        foreach (var job in new ScheduledJobBase[] { new ResetBlobsJob(), new ResetAllJob() })
        {
            job.Stop();
            Assert.Equal("Stop of job was called", job.Execute());
        }
        // The copy still opens, and the cache and the rows are still there, so neither stopped job
        // deleted anything.
        using (stored.OpenRead()) { }
        Assert.NotNull(Cached(1001));
        Assert.NotEmpty(Rows(1001));
    }

    [Fact]
    public async Task TheAdminPageShowsTheConnectorVersionToAdminsOnly()
    {
        // The connector assembly's version must appear as text between tags in the page.
        Assert.Contains($">{typeof(BriveniaClient).Assembly.GetName().Version}<", await site.Client("admin").GetStringAsync("/episerver/brivenia/BriveniaAdminPage/Index"));
        // An editor gets 403 from the same page.
        Assert.Equal(HttpStatusCode.Forbidden, (await site.Client("editor").GetAsync("/episerver/brivenia/BriveniaAdminPage/Index")).StatusCode);
    }

    [Fact]
    public async Task TheEditorStoresAnswerTranslationsSearchListsAndTheAssetOfAFolder()
    {
        var client = site.Client();
        Assert.Equal("Crop not set", (string)await site.Json(client, Stores + "translation/GetTranslationsOnDemand?key=/brivenia/generalcaptions/cropnoteset"));
        Assert.Equal("Asset information", (string)(await site.Json(client, Stores + "translation/GetTranslationsAssetInfo"))["title"]);
        var configs = await site.Json(client, Stores + "widgetsearch/GetBriveNiaSystemConfigs");
        // Each config's data items come back with camel-cased member names item1 to item3, as
        // RestResult's naming policy writes them.
        Assert.Contains(configs["crop"]["data"].AsArray(), c => (string)c["item1"] == "Square");
        Assert.Contains(configs["sort"]["data"].AsArray(), s => (string)s["item1"] == "sortImportDateDesc" && (bool)s["item3"]);
        Assert.Contains(configs["type"]["data"].AsArray(), t => (int)t["item1"] == 14 && (string)t["item2"] == "PDF");
        // For asset 1003, FindParentFolder answers assetId 1003, and the default parent 103 is not
        // used.
        Assert.Equal(1003, (int)(await site.Json(client, Stores + "widgetsearch/FindParentFolder?contentId=1003__DIGI&defaultParentId=103"))["assetId"]);
    }

    [Theory]
    [InlineData("")]
    [InlineData("abc__DIGI")]
    public async Task FindParentFolderRefusesAnEmptyOrNonNumericId(string id) =>
        Assert.Equal(HttpStatusCode.BadRequest, (await site.Client().GetAsync(Stores + "widgetsearch/FindParentFolder?defaultParentId=103&contentId=" + id)).StatusCode);

    [Fact]
    public async Task TheSelectionFactoriesAndTheTinyMcePlugInListTheDamsChoices()
    {
        // Reads the value of each item from the host's selection endpoint, with the factory named
        // by its full type name.
        async Task<string[]> Values(string factory) =>
            (await site.Json(site.Client(), "/host/ui/selection?factory=Brivenia.Optimizely.Helpers." + factory)).AsArray().Select(i => (string)i["value"]).ToArray();
        Assert.Contains("Image", await Values("AssetTypeSelectionFactory"));
        // The crop choices start with an empty value, before the named crops, in exactly this
        // order.
        Assert.Equal(new[] { "", "Wide", "Square", "Portrait" }, await Values("CropSelectionFactory"));
        Assert.Equal(new[] { "50040", "50042" }, await Values("MediaFormatSelectionFactory"));
        var tinyMce = await site.Json(site.Client(), "/host/ui/tinymce");
        Assert.EndsWith("MediaFormatSelector.js", (string)tinyMce["external_plugins"]["digi-image-tools"]);
        Assert.Contains("digi-image-tools", (string)tinyMce["toolbar"]);
        // The TinyMCE settings list the same media format ids as the selection factory, but as
        // numbers rather than strings.
        Assert.Equal(new[] { 50040, 50042 }, tinyMce["digi-media-formats"].AsArray().Select(f => (int)f["mediaFormatId"]));
    }

    [Fact]
    public async Task TheUiPartsAreRegisteredAndTheCapabilitiesAnswerForDamContent()
    {
        var client = site.Client();
        Assert.Contains(await site.Json(client, "/host/ui/components") as JsonArray, c => (string)c["widgetType"] == "brivenia/integration/DigiViewer");
        // Single also asserts that exactly one repository has the key "brivenia".
        var repository = (await site.Json(client, "/host/ui/repositories")).AsArray().Single(r => (string)r["key"] == "brivenia");
        Assert.Equal(BriveniaContentProvider.GetEntryPoint().ToString(), (string)repository["roots"][0]);
        Assert.Contains(await site.Json(client, "/host/ui/views") as JsonArray, v => (string)v["key"] == "cropView");
        // Exactly three UI descriptors are for types whose full names start with "Brivenia.".
        Assert.Equal(3, (await site.Json(client, "/host/ui/descriptors")).AsArray().Count(d => ((string)d["forType"]).StartsWith("Brivenia.")));
        // The capabilities are sorted, so the comparison does not depend on their order.
        async Task<string[]> Capabilities(string reference) => (await site.Json(client, "/host/content/" + reference))["capabilities"].AsArray().Select(c => (string)c).Order().ToArray();
        // Only 1001 has IsBriveniaEditable; 1002 has the other two.
        Assert.Equal(new[] { "IsBriveniaEditable", "IsBriveniaElement", "IsBriveniaImage" }, await Capabilities("1001__DIGI"));
        Assert.Equal(new[] { "IsBriveniaElement", "IsBriveniaImage" }, await Capabilities("1002__DIGI"));
    }

    [Fact]
    public async Task PublishingAPageThatReferencesAnAssetStoresTheAssetInTheTable()
    {
        // Deleting the row first makes this test independent of earlier tests that stored 1004.
        site.Site.Services.GetRequiredService<IBriveniaClient>().DeleteDatabaseEntry(1004);
        var page = await Page(1004, "Save");
        // Saving a draft stores no row.
        Assert.Empty(Rows(1004));
        await Post($"/host/content/{page}/save?action=Publish");
        // Publishing then stores exactly one row.
        Assert.Single(Rows(1004));
    }

    [Fact]
    public async Task ExportSkipsDamFilesRefusesTheDamRootAndImportKeepsDamGuids()
    {
        // Exporting the DAM root is aborted.
        Assert.True((bool)(await Post($"/host/export/{BriveniaContentProvider.GetEntryPoint()}"))["aborted"]);
        var page = await Page(1004, "Publish");
        var export = await site.Client("admin").PostAsync($"/host/export/{page}", null);
        // The blob header must start with "0 exported, " followed by a count that starts with 1 to
        // 9.
        Assert.Matches("^0 exported, [1-9]", export.Headers.GetValues("X-Export-Blobs").Single());
        var package = JsonNode.Parse(await export.Content.ReadAsStringAsync());
        package!["content"]![0]!["guid"] = Guid.NewGuid(); // a page this site does not have, as from another site
        var imported = await Post("/host/import", package.ToJsonString());
        var copy = await site.Json(site.Client(), "/host/content/" + (string)imported["imported"][0]);
        // The imported copy keeps the DAM reference "1004__DIGI" in Image.
        Assert.Equal("1004__DIGI", (string)copy["properties"]["Image"]);
    }

    [Fact]
    public async Task ADamAssetKeepsTheDotsOfItsNameOtherMediaDoNot()
    {
        // Saving a draft of the DAM asset keeps every dot of the new name in the stored name.
        var draft = await Post("/host/content/1004__DIGI/save?action=Save", new { Name = "team.photo.v2" });
        Assert.Equal("team.photo.v2", (string)(await site.Json(site.Client(), "/host/content/" + (string)draft["contentLink"]))["name"]);
        var media = await Post($"/host/content/{ContentReference.GlobalBlockFolder}/create?type=MediaData&name=a.b.c.pdf");
        // Other media lose the dots before the extension: "a.b.c.pdf" becomes "abc.pdf".
        Assert.Equal("abc.pdf", (string)(await site.Json(site.Client(), "/host/content/" + (string)media["contentLink"]))["name"]);
    }
}
