/*
 * Exercises the media side: crops made through the crop view's form, media URLs with a format
 * query or a suffix, blobs streamed from the DAM or from stored copies, fallback icons, video
 * links and preview markup. Crop results are read from the DAM's state under a lock on DamState.
 * Tests that switch shared state restore it in finally blocks, because the site fixture is shared
 * with the other test classes. That state covers the connection status, the video settings, a
 * stored blob and change dates.
 */
using System.Net;
using Brivenia.Optimizely.Configuration;
using Brivenia.Optimizely.Constants.Enums;
using Brivenia.Optimizely.Extensions;
using Brivenia.Optimizely.Helpers;
using Brivenia.Optimizely.Helpers.Internal;
using Brivenia.Optimizely.Models.Media;
using DamServer;
using EPiServer;
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Xunit;

namespace Brivenia.Optimizely.Tests;

/// <summary>Crops, media serving, preview markup. Changes state of 1004 (crops of it, its stored copies) and 1005 only.</summary>
[Collection("site")]
public class MediaTests(SiteFixture site)
{
    /// <summary>
    /// Url1001 is asset 1001's English media URL; the format, suffix and markup checks build on it.
    /// </summary>
    private const string Url1001 = "/globalassets/brivenia/1001-en-harbour-at-dawn.jpg", CropView = "/episerver/Brivenia/BriveniaViewer/Crop?id=";
    /// <summary>
    /// PerformCrop answers with one of these two JSON bodies.
    /// </summary>
    private const string Success = "{\"success\":true}", Failure = "{\"success\":false}";
    private T Service<T>() => site.Site.Services.GetRequiredService<T>();
    private DamState Dam => site.Dam.Services.GetRequiredService<DamState>();
    private static ContentReference Ref(int id) => new(id, "DIGI");
    /// <summary>
    /// Loads through the site's content loader, so the usual cache, table and DAM order applies.
    /// </summary>
    private IBriveniaContent Load(int id) => Service<IContentLoader>().Get<IBriveniaContent>(Ref(id));

    /// <summary>Posts the crop view's form for one crop of a 200x100 preview, from (0,0) to (x2,100).</summary>
    private async Task<string> PerformCrop(int id, string crop, int x2, bool original = false)
    {
        // The "[0]" field names bind to the first entry of a crop list. Example: x2 = 100 with y2
        // = 100 on the 200x100 preview selects a 100x100 square.
        var form = new Dictionary<string, string>
        {
            ["Reference"] = Ref(id).ToString(), ["IsOverrideOriginal"] = original.ToString(), ["Crops[0].CropName"] = crop,
            ["Crops[0].X2"] = x2.ToString(), ["Crops[0].Y2"] = "100", ["Crops[0].SourceWidth"] = "200", ["Crops[0].SourceHeight"] = "100"
        };
        // site.Client() is the logged-in client, unlike site.Client(null), which the anonymous
        // requests below use.
        var response = await site.Client().PostAsync("/episerver/Brivenia/BriveniaViewer/PerformCrop", new FormUrlEncodedContent(form));
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>Checks the DAM's state under its lock (the crop's metadata is there when PerformCrop answers).</summary>
    private bool AtDam(Func<DamState, bool> check) { lock (Dam) return check(Dam); }

    /// <summary>
    /// Reads the Crop_name metafield in language 3; assets without a value give null instead of
    /// throwing.
    /// </summary>
    private static string CropName(DamState dam, Asset asset) => dam.Value(asset, dam.Field("Crop_name")!, 3)?.ToString();

    /// <summary>
    /// Reads the content of the newest notification.
    /// </summary>
    private async Task<string> LastNotification() => (string)(await site.Json(site.Client(), "/host/notifications")).AsArray().Last()!["content"];

    /// <summary>
    /// Reads an embedded SVG from the connector's assembly, so fallback responses can be compared
    /// byte for byte.
    /// </summary>
    private static byte[] Icon(string name)
    {
        using var stream = typeof(BriveniaClient).Assembly.GetManifestResourceStream($"Brivenia.Optimizely.Resources.{name}.svg")!;
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return copy.ToArray();
    }

    [Fact]
    public async Task AnEditorListsTheCropsOpensTheCropViewAndCreatesACrop()
    {
        // 1001's siblings include its crop 1005, named Wide.
        var siblings = await site.Json(site.Client(), "/host/query/DigiGetSiblings?referenceId=1001__DIGI");
        Assert.Equal("Wide", (string)siblings.AsArray().Single(s => (string)s!["contentLink"] == "1005__DIGI")!["name"]);
        // GetCrop finds the Wide crop from the lower-case name.
        Assert.Equal(Ref(1005), Ref(1001).GetCrop("wide"));
        // The crop view refuses anonymous requests with 401.
        Assert.Equal(HttpStatusCode.Unauthorized, (await site.Client(null).GetAsync(CropView + "1001__DIGI")).StatusCode);
        var view = await site.Client().GetStringAsync(CropView + "1001__DIGI");
        Assert.Contains($"src=\"{Url1001}/Preview\"", view);
        // The crop view lists one form row per crop, and the third row is Portrait.
        Assert.Contains("name=\"Crops[2].CropName\" value=\"Portrait\"", view);

        Assert.Equal(Success, await PerformCrop(1004, "Square", 100));
        // The new crop is a child asset of 1004 with its crop name, titled with the parent's title
        // and the crop name joined by "-".
        Assert.True(AtDam(d => d.Seed.Assets.Any(a => a.ParentAssetId == 1004 && CropName(d, a) == "Square" && d.Title(a, 3) == "Team photo-Square")));
        Assert.Contains("crops are being made", await LastNotification());
    }

    [Fact]
    public async Task PerformCropOverwritesTheCropOfTheSameNameOrTheOriginal()
    {
        Asset original = Dam.FindAsset(1004)!, crop = Dam.FindAsset(1005)!;
        DateTime[] changed; // put back afterwards: other tests list the DAM's changes by date
        int count;
        // The change dates and the asset count are captured under the same lock the crop handling
        // uses.
        lock (Dam) (changed, count) = (new[] { original.LastChangeDate, crop.LastChangeDate }, Dam.Seed.Assets.Count);
        try
        {
            // 1001 already has a Wide crop, so the crop overwrites 1005 instead of adding an
            // asset.
            Assert.Equal(Success, await PerformCrop(1001, "Wide", 160)); // 1005 is 1001's "Wide"
            // With original set, the crop overwrites 1004 itself and writes its crop name there.
            Assert.Equal(Success, await PerformCrop(1004, "Banner", 50, original: true));
            Assert.True(AtDam(d => CropName(d, original) == "Banner"));
            // No asset was added, and both overwritten assets now carry their new widths.
            lock (Dam) Assert.Equal((count, 3200, 600), (Dam.Seed.Assets.Count, crop.ImageWidth, original.ImageWidth));
        }
        finally { lock (Dam) (original.LastChangeDate, crop.LastChangeDate) = (changed[0], changed[1]); }
    }

    [Fact]
    public async Task AFailingCropIsNotifiedWithTheAssetId()
    {
        // A crop reaching x 300 on the 200-wide preview answers failure.
        Assert.Equal(Failure, await PerformCrop(1004, "Portrait", 300));
        Assert.Equal("The crop of the asset 1004 could not be created.", await LastNotification());
    }

    [Fact]
    public async Task WithTheDamDownTheCropViewIsThe503ViewAndCropsFail()
    {
        var client = (BriveniaClient)Service<IBriveniaClient>();
        // A down status with a check time of now makes the client treat the DAM as down. The
        // finally block sets the status back for the other tests.
        client.ConnectionStatus = false;
        client.ConnectionDownLastChecked = DateTime.Now;
        try
        {
            Assert.Contains("The connection to Brivenia is lost.", await site.Client().GetStringAsync(CropView + "1001__DIGI"));
            Assert.Equal(Failure, await PerformCrop(1004, "Square", 100));
        }
        finally { client.ConnectionStatus = true; }
    }

    [Fact]
    public async Task AnAssetUrlStreamsTheNamedBlobFromTheDamOnceThenFromTheStoredCopy()
    {
        var url = (string)(await site.Json(site.Client(), "/host/content/1004__DIGI?lang=en"))["url"];
        var anonymous = site.Client(null);
        // These are the reference bytes, fetched from the DAM URL for format 50038. The stored
        // blob below is where the site keeps its copy of that file.
        var dam = await anonymous.GetByteArrayAsync(Service<IBriveniaClient>().GenerateAssetUrl("1004", "4", "50038", ".jpg"));
        var stored = Service<IBlobFactory>().GetBlob(BlobHelper.GenerateEpiBlobUriWithUniqueAssetIdentifier("1004", "50038", ".jpg", "4"));
        // The stored copy is deleted in finally, so later runs fetch from the DAM again.
        try
        {
            // The first request with the format streams from the DAM and writes a stored copy of
            // the same length.
            var response = await anonymous.GetAsync(url + "?mediaformatid=50038");
            Assert.Equal("image/jpeg", response.Content.Headers.ContentType!.MediaType);
            Assert.Equal(dam, await response.Content.ReadAsByteArrayAsync());
            using (var copy = stored.OpenRead()) Assert.Equal(dam.Length, copy.Length);

            byte[] marker = "stored copy"u8.ToArray();
            // Overwriting the stored copy with a marker shows where later answers come from. The
            // format query and /Preview read the stored copy, and the plain URL does not.
            stored.Write(new MemoryStream(marker));
            Assert.Equal(marker, await anonymous.GetByteArrayAsync(url + "?mediaformatid=50038"));
            Assert.Equal(marker, await anonymous.GetByteArrayAsync(url + "/Preview"));
            Assert.NotEqual(marker, await anonymous.GetByteArrayAsync(url));
        }
        finally { Service<IBlobFactory>().Delete(stored.ID); }

        // The /download suffix serves the file with its Word MIME type.
        var download = await anonymous.GetAsync("/globalassets/brivenia/1009-en-press-release-new-kettle.docx/download");
        Assert.Equal("application/vnd.openxmlformats-officedocument.wordprocessingml.document", download.Content.Headers.ContentType!.MediaType);
    }

    [Fact]
    public async Task NonPreviewableTypesAndFailedFetchesAnswerTheFallbackIconOfTheExtension()
    {
        var anonymous = site.Client(null);
        // A .docx has no preview, so its plain URL answers the Text icon as SVG.
        var word = await anonymous.GetAsync("/globalassets/brivenia/1009-en-press-release-new-kettle.docx");
        Assert.Equal("image/svg+xml", word.Content.Headers.ContentType!.MediaType);
        Assert.Equal(Icon("Text"), await word.Content.ReadAsByteArrayAsync());
        Assert.Equal(Icon("Images"), await anonymous.GetByteArrayAsync(Url1001 + "?mediaformatid=50050")); // a video format: the DAM has no such file
    }

    [Fact]
    public void MediaUrlTakesAKnownFormatATagAPropertyOrDownloadElseTheDefault()
    {
        // Registers the tag "Hero" for format 50036. The lookup below finds it from the lower-case
        // "hero".
        Service<TagMapper>().AddMediaFormatMapping("Hero", "50036", 1);
        Assert.Equal(Url1001 + "?mediaformatid=50042", Ref(1001).BriveniaMediaUrl("50042")); // an editor quality of the DAM's configuration
        Assert.Equal(Url1001 + "?mediaformatid=50036", Ref(1001).BriveniaMediaUrl("hero"));
        Assert.Equal(Url1001 + "/Thumbnail", Ref(1001).BriveniaMediaUrl("Thumbnail"));
        Assert.Equal(Url1001 + "/download", Ref(1001).BriveniaMediaUrl("download"));
        Assert.Equal(Url1001 + "?mediaformatid=50040", Ref(1001).BriveniaMediaUrl("50038", "nothing")); // not among them: the default
        // With no usable format, a video gets format 50050 and a PDF gets its plain URL.
        Assert.Equal("/globalassets/brivenia/1006-en-product-film.mp4?mediaformatid=50050", Ref(1006).BriveniaMediaUrl("nothing"));
        Assert.Equal("/globalassets/brivenia/1007-en-kettle-manual.pdf", Ref(1007).BriveniaMediaUrl("nothing"));
    }

    [Fact]
    public void VideoLinksUseTheCdnBaseOnlyWhenConfiguredAndOnlyForVideos()
    {
        var video = (IBriveniaVideo)Load(1006);
        var settings = Service<IOptions<DAMIntegrationConfiguration>>().Value;
        // By default the video link uses the DAM's base URL.
        Assert.StartsWith(site.DamUrl + "dmm3bwsv3/1006_50050_", video.GetVideoLink());
        settings.VideoPlaybackType = VideoPlaybackType.Cdn;
        // The link is only built here, never fetched, so the CDN address does not need to answer.
        settings.VideoCdnBaseUrl = "http://127.0.0.1:9/cdn/";
        try
        {
            Assert.StartsWith("http://127.0.0.1:9/cdn/dmm3bwsv3/1006_50042_", video.GetVideoLink(50042));
            // The CDN base applies only to videos: the image 1001 keeps the DAM's base.
            Assert.StartsWith(site.DamUrl + "dmm3bwsv3/1001_0_", Service<IBriveniaClient>().GenerateAssetUrl("1001", "4", "0"));
        }
        finally { settings.VideoPlaybackType = VideoPlaybackType.Dam; settings.VideoCdnBaseUrl = null; }
    }

    [Fact]
    public void BlobIdsAndUrlSegmentsReadBackTheirAsset()
    {
        var video = Load(1006);
        // ExtractAssetInfo reads back the asset id, type, format, extension and download flag from
        // a blob id. The video's source blob is marked as a download.
        var preview = BriveniaUrlHelper.ExtractAssetInfo(video.Preview.ID);
        Assert.Equal(("1006", "1", "50038", ".jpg", false), (preview.AssetId, preview.AssetType, preview.MediaFormat, preview.Ext, preview.Download));
        Assert.True(BriveniaUrlHelper.ExtractAssetInfo(video.Source.ID).Download);
        // A DAM image URL is parsed from its query string.
        Assert.Equal("4", BriveniaUrlHelper.ExtractAssetInfo(new Uri(site.DamUrl + "Img/Images.aspx?AssetID=1001&MediaFormatID=50040&AssetType=4")).AssetType);
        // The segment's own language wins: asking in en still gives asset 1001 in da.
        var segment = Service<IMediaUrlSegmentProvider>().GetAssetPropertiesFromUrlSegment("1001-da-havn-ved-daggry.jpg", "en");
        Assert.Equal((1001, "da"), (segment.AssetId, segment.SelectedLanguage.Name));
    }

    [Fact]
    public void PreviewMarkupFitsTheAssetType()
    {
        // Images render as an img of the thumbnail, and videos as a video with the preview as
        // poster. Other types render an img of their preview.
        Assert.Equal($"<img alt=\"Harbour at dawn\" src=\"{Url1001}/Thumbnail\"></img>", Load(1001).RenderThumbnail());
        Assert.Equal("<video controls=\"\" poster=\"/globalassets/brivenia/1006-en-product-film.mp4/Preview\"><source src=\"/globalassets/brivenia/1006-en-product-film.mp4\" type=\"video/mp4\"></source></video>", Load(1006).RenderPreview());
        Assert.Equal("<img alt=\"Kettle manual\" src=\"/globalassets/brivenia/1007-en-kettle-manual.pdf/Preview\"></img>", Load(1007).RenderPreview());
    }
}
