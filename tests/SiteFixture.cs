// Starts the DAM stand-in and the example site on loopback once for all tests: the connector keeps static state
// (ServiceLocator, its entry point, the webhook helper's client), so one site serves every test class.
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

// Collections run one after another: each starts its own site, and the host keeps one ServiceLocator per process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Brivenia.Optimizely.Tests;

/// <summary>
/// Shared by every class in the "site" collection. RestartTests creates one by hand and uses only
/// its start methods.
/// </summary>
public sealed class SiteFixture : IAsyncLifetime
{
    public WebApplication Dam { get; private set; }
    public WebApplicationFactory<Program> Site { get; private set; }
    /// <summary>The address of every DAM of the run; a site started without a DAM points here, where nothing listens.</summary>
    public string DamUrl { get; } = $"http://127.0.0.1:{DamPort}/";
    public string SiteUrl { get; private set; }

    /// <summary>One DAM port for the whole run: the connector's webhook helper keeps the first DAM address it is given.</summary>
    public static readonly int DamPort = FreePort();

    public async Task InitializeAsync()
    {
        Dam = await StartDam();
        Site = StartSite();
    }

    /// <summary>Starts a DAM stand-in on <see cref="DamPort"/> (extra arguments such as "--Dam:Version", "5.3.0").</summary>
    public async Task<WebApplication> StartDam(params string[] args)
    {
        // The extra arguments are appended after the address.
        var dam = DamServer.Program.Build(new[] { "--urls", DamUrl }.Concat(args).ToArray());
        await dam.StartAsync();
        return dam;
    }

    /// <summary>Starts the example site on a new port with a new content root (App_Data), as `dotnet run` would.</summary>
    public WebApplicationFactory<Program> StartSite()
    {
        var sitePort = FreePort();
        SiteUrl = $"http://127.0.0.1:{sitePort}/";
        // A new folder for each start keeps one site's App_Data from the next. These folders are
        // not removed here.
        var root = Path.Combine(Path.GetTempPath(), "brivenia-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(root);
        File.Copy(Path.Combine(AppContext.BaseDirectory, "appsettings.json"), Path.Combine(root, "appsettings.json"));
        // The connector reads its options while services are registered, so the settings go in through the environment.
        Environment.SetEnvironmentVariable("Brivenia__Connection__BaseUrl", DamUrl);
        // Environment variables are process-wide and stay set after this start. The "__" maps to
        // ":" in configuration keys.
        Environment.SetEnvironmentVariable("Brivenia__BriveniaWebhook__SiteUrl", SiteUrl);
        var site = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.UseContentRoot(root));
        // Kestrel on a real port lets the plain HttpClients of Client() reach the site over
        // loopback.
        site.UseKestrel(o => o.Listen(IPAddress.Loopback, sitePort));
        site.StartServer();
        return site;
    }

    public async Task DisposeAsync()
    {
        Site.Dispose();
        await Dam.StopAsync();
        await Dam.DisposeAsync();
    }

    /// <summary>A client of the running site signed in as a user of appsettings.json (null: anonymous).</summary>
    public HttpClient Client(string user = "editor")
    {
        var client = new HttpClient { BaseAddress = new Uri(SiteUrl) };
        if (user != null)
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{user}")));
        return client;
    }

    /// <summary>GET or POST on the site; asserts success and answers the JSON.</summary>
    public async Task<JsonNode> Json(HttpClient client, string path, object body = null, HttpMethod method = null)
    {
        var request = new HttpRequestMessage(method ?? (body == null ? HttpMethod.Get : HttpMethod.Post), path);
        // A string body is sent as is; any other object is serialized to JSON.
        if (body != null) request.Content = new StringContent(body as string ?? System.Text.Json.JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        var response = await client.SendAsync(request);
        var text = await response.Content.ReadAsStringAsync();
        Assert.True(response.IsSuccessStatusCode, $"{path}: {(int)response.StatusCode} {text}");
        return JsonNode.Parse(text);
    }

    /// <summary>Waits up to 5 s for what the connector does without waiting for it (the webhook's work), then asserts it.</summary>
    public static async Task Eventually(Func<bool> condition)
    {
        // That is 50 tries 100 ms apart. The condition is checked once more after the loop, so a
        // success at the last moment still passes.
        for (var i = 0; i < 50 && !condition(); i++) await Task.Delay(100);
        Assert.True(condition());
    }

    private static int FreePort()
    {
        // Port 0 lets the OS pick a free port, which is released again for the caller.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<SiteFixture> { }
