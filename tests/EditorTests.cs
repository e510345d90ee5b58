/*
 * Drives the site's editing UI over HTTP with a logged-in client, and checks both its JSON answers
 * and the DAM state that the fixture exposes as DamState. Small helpers turn each call into plain
 * lists. Links collects the contentLink of each child, with an optional paging range. Search
 * collects result ids. Notified counts notifications by subject, so tests compare counts before
 * and after an action instead of absolute numbers. Asset references use the provider key and print
 * as "id__DIGI", and folder ids are negative. Writes use unique titles and file names, so their
 * checks hold alongside assets and notifications left by earlier tests.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json.Nodes;
using Brivenia.Optimizely.Attributes;
using Brivenia.Optimizely.Database.Repositories;
using Brivenia.Optimizely.Extensions;
using Brivenia.Optimizely.Models;
using Brivenia.Optimizely.Models.Internal;
using DamServer;
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.Cache;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Brivenia.Optimizely.Tests;

/// <summary>Browse, load, search, edit and publish, upload, copy, client API.</summary>
[Collection("site")]
public class EditorTests(SiteFixture site)
{
    /// <summary>
    /// CopyRefused is the translated message of the copy-content exception key, as the last test
    /// reads it through UITranslate. FoldersDropped is the notification subject raised when a
    /// publish lists non-DAM folders.
    /// </summary>
    private const string CopyRefused = "Brivenia assets can only be copied into a Brivenia folder.", FoldersDropped = "Only DIGI folders can hold a Brivenia asset: other folders were removed";
    private readonly HttpClient editor = site.Client();
    private DamState Dam => site.Dam.Services.GetRequiredService<DamState>();
    private IBriveniaClient Client => site.Site.Services.GetRequiredService<IBriveniaClient>();
    /// <summary>
    /// ToString of this reference gives the same "id__DIGI" form that Ids builds.
    /// </summary>
    private static ContentReference Asset(int id) => new(id, BriveniaContentProvider.KEY);

    /// <summary>
    /// The range goes into an "items=start-end" Range header, which the children query turns into a
    /// DAM page. The path is the failure message, so a failing assertion names the query. Items
    /// come back in the order the site returned them.
    /// </summary>
    private async Task<List<string>> Links(string path, string range = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Get, path);
        if (range != null) request.Headers.Add("Range", "items=" + range);
        var response = await editor.SendAsync(request);
        Assert.True(response.IsSuccessStatusCode, path);
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())!.AsArray().Select(c => (string)c!["contentLink"]).ToList();
    }

    /// <summary>
    /// Escaping keeps "=" and spaces in query-syntax searches such as "type=image harbour-at-dawn"
    /// intact.
    /// </summary>
    private async Task<List<string>> Search(string query) =>
        (await site.Json(editor, "/host/search/CMS/Files?q=" + Uri.EscapeDataString(query))).AsArray().Select(r => (string)r!["metadata"]!["id"]).ToList();

    /// <summary>
    /// The subject must match exactly, so "Brivenia upload" does not count "Brivenia upload
    /// completed". The list is shared by all tests, which is why callers compare before and after
    /// counts.
    /// </summary>
    private async Task<int> Notified(string subject) =>
        (await site.Json(editor, "/host/notifications")).AsArray().Count(n => (string)n!["subject"] == subject);

    /// <summary>
    /// Example: Ids(1001, 1005) gives ["1001__DIGI", "1005__DIGI"].
    /// </summary>
    private static List<string> Ids(params int[] ids) => ids.Select(i => i + "__DIGI").ToList();

    [Fact]
    public async Task BrowseListsTheDamFoldersAndTheirAssets()
    {
        var entry = BriveniaContentProvider.GetEntryPoint();
        // Filtered to folders, the entry point lists only the three top folders, in this order.
        // -102 is nested under -101 and appears in the next check.
        Assert.Equal(new[] { "-101__DIGI", "-105__DIGI", "-107__DIGI" }, await Links($"/host/query/getchildren?referenceId={entry}&typeIdentifiers=episerver.core.contentfolder"));
        Assert.Contains("-102__DIGI", await Links("/host/query/getchildren?referenceId=-101__DIGI"));
        // Folder names follow the requested language: lang=da gives -103's Danish name.
        Assert.Equal("Forår 2024", (string)(await site.Json(editor, "/host/content/-103__DIGI?lang=da"))["name"]);
        // Without a type filter, the entry point's children also include assets, paged by the 0-24
        // range.
        Assert.Contains("1001__DIGI", await Links($"/host/query/getchildren?referenceId={entry}", "0-24"));
        // Superset with the expected subset first: -103's children include both 1001 and its Wide
        // crop 1005, and may include more.
        Assert.Superset(Ids(1001, 1005).ToHashSet(), (await Links("/host/query/getchildren?referenceId=-103__DIGI")).ToHashSet());
    }

    [Fact]
    public async Task ChildrenQueryTurnsRangeAndFiltersIntoTheDamSearch()
    {
        var entry = "/host/query/getchildren?referenceId=" + BriveniaContentProvider.GetEntryPoint();
        Assert.NotEmpty(await Links(entry, "0-24"));
        Assert.Empty(await Links(entry, "25-49")); // the second DAM page of 25: fewer assets than that
        // A block type filter matches no asset.
        Assert.Empty(await Links(entry + "&typeIdentifiers=episerver.core.blockdata", "0-24"));
        // The image filter keeps 1001 and leaves out the video 1006, which the video filter alone
        // returns.
        var images = await Links(entry + "&typeIdentifiers=episerver.core.icontentimage", "0-24");
        Assert.Contains("1001__DIGI", images);
        Assert.DoesNotContain("1006__DIGI", images);
        Assert.Equal(Ids(1006), await Links(entry + "&typeIdentifiers=episerver.core.icontentvideo", "0-24"));
        // The asset type filter 14 keeps 1007 and leaves out the image 1001.
        var pdfs = await Links(entry + "&assetTypes=14", "0-24");
        Assert.Contains("1007__DIGI", pdfs);
        Assert.DoesNotContain("1001__DIGI", pdfs);
        // Only 1005 is a Wide crop.
        Assert.Equal(Ids(1005), await Links(entry + "&crops=Wide", "0-24"));
        var ascending = await Links(entry + "&digiSort=sortNameAsc", "0-24");
        var descending = await Links(entry + "&digiSort=sortNameDesc", "0-24");
        // A reversed ascending page equals the descending page only because every asset fits on
        // page 0-24, as the empty second page shows.
        Assert.Equal(ascending.AsEnumerable().Reverse(), descending);
        // References limits the listing to folder -103, which holds 1001 but not 1002.
        var inFolder = await Links(entry + "&references=-103__DIGI", "0-24");
        Assert.Contains("1001__DIGI", inFolder);
        Assert.DoesNotContain("1002__DIGI", inFolder);
    }

    [Fact]
    public async Task LoadsAnAssetAsContentInTheEditorsLanguage()
    {
        // With lang=da, the name, description and route segment are Danish. The segment is the id,
        // then the language, then a slug and the file extension.
        var asset = await site.Json(editor, "/host/content/1001__DIGI?lang=da");
        Assert.Equal("Havn ved daggry", (string)asset["name"]);
        Assert.Equal("1001-da-havn-ved-daggry.jpg", (string)asset["routeSegment"]);
        Assert.Equal("Fiskerbåde i havnen ved solopgang.", (string)asset["properties"]!["Description"]);
        Assert.Equal(new[] { "-103__DIGI" }, asset["properties"]!["Folders"]!.AsArray().Select(f => (string)f));
        var loader = site.Site.Services.GetRequiredService<IContentLoader>();
        // The contentGuid in the JSON resolves through the site's content loader back to the same
        // asset reference.
        Assert.Equal(Asset(1001), loader.Get<IContent>(Guid.Parse((string)asset["contentGuid"])).ContentLink);
        // The url field serves the file itself, here a JPEG.
        var file = await editor.GetAsync((string)asset["url"]);
        Assert.Equal("image/jpeg", file.EnsureSuccessStatusCode().Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task LoadTakesTheCacheThenTheTableThenTheDam()
    {
        // This repository works on the same table that loading reads.
        var table = new DefaultBriveniaContentRepository<DigiAsset>();
        // With both the cache entry and the table row gone, the first load can only come from the
        // DAM.
        Client.RemoveCachedContent(Asset(1009));
        table.DeleteBriveniaContent(1009, 0);
        Assert.Equal("Pressemeddelelse: ny kedel", (string)(await site.Json(editor, "/host/content/1009__DIGI?lang=da"))["name"]);
        // That DAM load stored a row in language 1, the language id that da maps to in this test.
        var stored = table.GetBriveniaContentByBaseIdAndType(1009, 0, 1);
        Assert.Equal("Pressemeddelelse: ny kedel", stored!.Data.Name);
        // Writing a new name to the row and clearing only the cache makes the next load take the
        // table, so the edited name shows.
        stored.Data.Name = "From the table";
        table.AddBriveniaContent(stored);
        Client.RemoveCachedContent(Asset(1009));
        Assert.Equal("From the table", (string)(await site.Json(editor, "/host/content/1009__DIGI?lang=da"))["name"]);
        // The cache is still filled, so this table edit is not read: the cache comes before the
        // table.
        stored.Data.Name = "Not read";
        table.AddBriveniaContent(stored);
        Assert.Equal("From the table", (string)(await site.Json(editor, "/host/content/1009__DIGI?lang=da"))["name"]);
        // Cleanup, checked by the row lookup answering null.
        Client.RemoveCachedContent(Asset(1009));
        Client.DeleteDatabaseEntry(1009);
        Assert.Null(table.GetBriveniaContentByBaseIdAndType(1009, 0, 1));
    }

    [Fact]
    public async Task AssetsReadableOnlyInTheDamAreReadOnlyAndUnknownAssetsAreNotFound()
    {
        // 1002 can be read but not edited in the DAM, so the editor gets Read and isReadOnly.
        var logo = await site.Json(editor, "/host/content/1002__DIGI?lang=en");
        Assert.Equal("Read", (string)logo["accessLevel"]);
        Assert.True((bool)logo["isReadOnly"]);
        // Contains accepts an access level string that lists Edit among other rights.
        Assert.Contains("Edit", (string)(await site.Json(editor, "/host/content/1001__DIGI?lang=en"))["accessLevel"]);
        // An unknown id is a 404 over HTTP and null through the client API.
        Assert.Equal(HttpStatusCode.NotFound, (await editor.GetAsync("/host/content/999999__DIGI?lang=en")).StatusCode);
        Assert.Null(Client.GetContentAsset(Asset(999999)));
    }

    [Fact]
    public async Task SearchFindsAssetsByFreeText()
    {
        var found = await Search("harbour");
        Assert.Contains("1001__DIGI", found);
        Assert.DoesNotContain("1007__DIGI", found);
    }

    [Fact]
    public async Task SearchQuerySyntaxReachesTheDamAsFilters()
    {
        // The number 4 and the word image name the same asset type in query syntax.
        Assert.Equal(await Search("type=4"), await Search("type=image"));
        Assert.Contains("1002__DIGI", await Search("type=4"));
        Assert.DoesNotContain("1007__DIGI", await Search("type=4"));
        // The lower-case crop name still finds 1005, whose crop is named Wide.
        Assert.Equal(Ids(1005), await Search("crop=wide"));
        // "Name=value" filters on the metafield of that name.
        Assert.Equal(Ids(1007), await Search("Keywords=manual"));
        // A filter and free text combine: type=image plus the words finds only 1001.
        Assert.Equal(Ids(1001), await Search("type=image harbour-at-dawn"));
        // CacheFor makes the client's search store its hit list in the site's synchronized cache,
        // under the query's key for the current language. The last assertion reads that entry
        // straight from the cache.
        var query = new AssetQueryParameters("Keywords=manual").CacheFor(TimeSpan.FromMinutes(1));
        Assert.Equal(Ids(1007), Client.Search(query).Select(c => c.ContentLink.ToString()).ToList());
        var cache = site.Site.Services.GetRequiredService<ISynchronizedObjectInstanceCache>();
        Assert.Equal(new[] { Asset(1007) }, cache.Get(query.GetCacheKey(Client.CurrentLanguage.LanguageId)) as List<ContentReference>);
    }

    [Fact]
    public async Task EditingMakesADraftAndPublishingWritesTheMetafieldsToTheDam()
    {
        var editing = await Notified("Editing a Brivenia asset");
        // Saving a published asset makes a draft with work id 1, "1003_1_DIGI", and raises one
        // editing notification.
        var draft = await site.Json(editor, "/host/content/1003__DIGI/save?action=Save&lang=en", new { Description = "Draft text" });
        Assert.Equal("1003_1_DIGI", (string)draft["contentLink"]);
        Assert.Equal(editing + 1, await Notified("Editing a Brivenia asset"));
        Assert.Equal("CheckedOut", (string)(await site.Json(editor, "/host/content/1003_1_DIGI?lang=en"))["properties"]!["Status"]);

        var folders = await Notified(FoldersDropped);
        // A fresh title per run means the DAM check cannot pass on a value left by an earlier run.
        var title = "Product shot " + Guid.NewGuid().ToString("N")[..6];
        // Folders mixes two DAM folders with "4", a non-DAM reference. That one is dropped with
        // one FoldersDropped notification, and the DAM gets folders 105 and 106.
        var published = await site.Json(editor, "/host/content/1003_1_DIGI/save?action=Publish&lang=en",
            new { Title = title, Keywords = new[] { "product", "steel" }, Folders = new[] { "-105__DIGI", "-106__DIGI", "4" } });
        // Publishing answers the published reference, without the work id.
        Assert.Equal("1003__DIGI", (string)published["contentLink"]);
        Assert.Equal(folders + 1, await Notified(FoldersDropped));
        var asset = Dam.FindAsset(1003)!;
        Assert.Equal(title, Dam.Title(asset, 3));
        // The description saved in the draft reaches the DAM with the publish, in language 3,
        // which en maps to here.
        Assert.Equal("Draft text", (string)Dam.Value(asset, Dam.Field("Description")!, 3));
        Assert.Equal(new[] { "product", "steel" }, Dam.Value(asset, Dam.Field("Keywords")!, 3)!.AsArray().Select(k => (string)k));
        Assert.Equal(new[] { 105, 106 }, Dam.Folders(asset).OrderBy(f => f));
        Assert.Equal(title, (string)(await site.Json(editor, "/host/content/1003__DIGI?lang=en"))["name"]);
    }

    /// <summary>A site's asset model with yes/no and date metafields (the connector's models have none).</summary>
    public class ApprovedImage : Models.Media.Image
    {
        /// <summary>
        /// Each property is bound to a DAM metafield by the name and Guid in its attribute. The DAM
        /// looks up the same names in the assertions below.
        /// </summary>
        [BriveniaMetafield("Approved", "6D2B8A41-3E0C-4F7A-A5D9-8C7B1E2F3A10")] public virtual bool Approved { get; set; }
        [BriveniaMetafield("ExpiryDate", "A1E4C7D2-5B3F-4E9A-8F61-0D2C3B4A5E20")] public virtual DateTime ExpiryDate { get; set; }
    }

    [Fact]
    public void PublishWritesYesNoAndDateMetafields()
    {
        var asset = Dam.FindAsset(1003)!;
        var expiry = new DateTime(2030, 1, 2, 3, 4, 5);
        // SaveAsset writes straight through the client API without HTTP, and true means the DAM
        // accepted it.
        Assert.True(Client.SaveAsset(new ApprovedImage { ItemId = 1003, Folders = new List<ContentReference> { new(-105, "DIGI") }, Approved = true, ExpiryDate = expiry }));
        Assert.True((bool)Dam.Value(asset, Dam.Field("Approved")!, 3));
        // The date comes back from the DAM as a string, and parsed it equals the saved value to
        // the second.
        Assert.Equal(expiry, DateTime.Parse((string)Dam.Value(asset, Dam.Field("ExpiryDate")!, 3)));
    }

    /// <summary>
    /// Posts one multipart part named "file" with a PDF content type to the folder's upload
    /// endpoint, in Danish.
    /// </summary>
    private async Task<HttpResponseMessage> Upload(string folder, string fileName, byte[] bytes)
    {
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue("application/pdf");
        return await editor.PostAsync($"/host/upload/{folder}?lang=da", new MultipartFormDataContent { { file, "file", fileName } });
    }

    [Fact]
    public async Task UploadPutsTheFileIntoTheDamFolder()
    {
        var done = await Notified("Brivenia upload completed");
        // A unique file name lets Single pick out exactly this upload among the DAM's assets.
        var name = $"upload-{Guid.NewGuid():N}.pdf";
        (await Upload("-106__DIGI", name, "%PDF-1.4 test"u8.ToArray())).EnsureSuccessStatusCode();
        // The bytes arrive unchanged, and the asset sits only in folder 106.
        var asset = Dam.Seed.Assets.Single(a => a.FileName == name);
        Assert.Equal("%PDF-1.4 test"u8.ToArray(), asset.Content);
        Assert.Equal(new[] { 106 }, Dam.Folders(asset));
        Assert.Equal(done + 1, await Notified("Brivenia upload completed"));
    }

    [Fact]
    public async Task FailingUploadNotifiesAndFails()
    {
        var failed = await Notified("Brivenia upload");
        var count = Dam.Seed.Assets.Count;
        var response = await Upload("-106__DIGI", "folder/", "%PDF"u8.ToArray()); // a nameless file: the DAM refuses it
        // A refused upload answers 500, raises one "Brivenia upload" notification and adds no
        // asset.
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal(failed + 1, await Notified("Brivenia upload"));
        Assert.Equal(count, Dam.Seed.Assets.Count);
    }

    [Fact]
    public async Task CopyIntoADamFolderAddsTheFolder()
    {
        // Copying into a DAM folder answers the same asset reference: no new asset is made, only a
        // folder is added.
        Assert.Equal("1007__DIGI", (string)(await site.Json(editor, "/host/content/1007__DIGI/copy?to=-104__DIGI", ""))["contentLink"]);
        // A count of 2 means both 104 and 106 are among 1007's folders, whatever other folders it
        // has.
        Assert.Equal(2, Dam.Folders(Dam.FindAsset(1007)!).Intersect(new[] { 104, 106 }).Count());
    }

    [Fact]
    public async Task OtherCopiesAreRefusedWithTheTranslatedMessage()
    {
        // An asset copied to a non-DAM target and a DAM folder copied at all are both refused with
        // 400 and the translated message in "error".
        foreach (var copy in new[] { "1007__DIGI/copy?to=4", "-103__DIGI/copy?to=-104__DIGI" })
        {
            var response = await editor.PostAsync("/host/content/" + copy, null);
            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Equal(CopyRefused, (string)JsonNode.Parse(await response.Content.ReadAsStringAsync())!["error"]);
        }
    }

    [Fact]
    public void SiteCodeUsesTheClientApi()
    {
        // SearchAdvanced takes metafield name and value pairs; "kettle" matches 1007 but not 1001.
        var found = Client.SearchAdvanced(new Dictionary<string, string> { ["Keywords"] = "kettle" }).Select(c => c.ContentLink.ID).ToList();
        Assert.Contains(1007, found);
        Assert.DoesNotContain(1001, found);
        // Only 1001 and 1005 changed in March 2024. Order is applied because the result order is
        // not fixed, and MediaTests restores change dates for this check.
        Assert.Equal(new[] { 1001, 1005 }, Client.GetListItemChanges(new DateTime(2024, 3, 1), new DateTime(2024, 3, 31)).Select(r => r.ID).Order());
        // One breadcrumb per folder, the folder names joined by "/".
        Assert.Equal(new[] { "Marketing/Campaigns/Spring 2024", "Products/Manuals" }, Client.GetFolderBreadcrumbs(new[] { new ContentReference(-103, "DIGI"), new ContentReference(-106, "DIGI") }));
        // MediaProperty reads a named property of an asset, with a null HTML helper here.
        Assert.Equal("Harbour at dawn", BriveniaExtensions.MediaProperty(null, Asset(1001), "Title").ToString());
        Assert.Equal(CopyRefused, BriveniaExtensions.UITranslate((Microsoft.AspNetCore.Mvc.Rendering.IHtmlHelper)null, "/brivenia/messages/exception/copycontent"));
    }
}
