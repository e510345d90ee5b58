// Stand-in for the Brivenia DAM server: a small ASP.NET app on loopback answering the SDK's and the connector's requests.
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.StaticFiles;

namespace DamServer;

public class Program
{
    private const string LoginPath = "/briveniacore/authservice/api/login";
    private static readonly HttpClient Webhooks = new() { Timeout = TimeSpan.FromSeconds(30) };

    static void Main(string[] args) => Build(args).Run();

    /// <summary>Builds the DAM stand-in: `--urls http://127.0.0.1:PORT`, optional `--Dam:Version 5.3`.</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        builder.Configuration.Sources.Clear(); // only the command line configures it, not the settings of a host it runs beside
        builder.Configuration.AddCommandLine(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning).AddFilter("Microsoft.Hosting.Lifetime", LogLevel.Information);
        builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
        var dam = new DamState(DamState.Load(Path.Combine(AppContext.BaseDirectory, "dam-seed.json")), builder.Configuration["Dam:Version"] ?? "5.4.0");
        builder.Services.AddSingleton(dam);
        var app = builder.Build();

        // Every request but the log-in needs a valid access key: "Authorization: AccessKey KEY", ?accesskey=KEY, or in a dmm3bwsv3/ file name.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path == LoginPath)
            {
                await next();
                return;
            }
            var header = context.Request.Headers.Authorization.ToString();
            var key = header.StartsWith("AccessKey ") ? header[10..] : context.Request.Query["accesskey"].FirstOrDefault();
            if (key == null && context.Request.Path.StartsWithSegments("/dmm3bwsv3") && DamFiles.Parse(Path.GetFileName(context.Request.Path.Value!)) is { } file) key = file.accessKey;
            string? user;
            lock (dam) user = key != null && dam.AccessKeys.TryGetValue(key, out var u) ? u : null;
            if (user == null)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                await context.Response.WriteAsJsonAsync(new { Error = "A valid access key is required." });
                return;
            }
            context.Items["user"] = user;
            context.Items["key"] = key;
            await next();
        });

        app.MapPost(LoginPath, async (HttpContext context) =>
        {
            var body = await Body(context);
            string? username = Get(body, "Username")?.ToString(), password = Get(body, "Password")?.ToString();
            lock (dam)
            {
                if (!dam.Seed.Users.Any(u => u.Username == username && u.Password == password)) return Results.Json(new { Error = "Unknown user or wrong password." }, statusCode: 401);
                var key = Guid.NewGuid().ToString("N");
                dam.AccessKeys[key] = username!;
                return Results.Json(new { AccessKey = key });
            }
        });

        app.MapPost("/briveniacore/searchservice/api/search", async (HttpContext context) =>
        {
            var body = await Body(context);
            var name = Get(body, "SearchName")?.ToString() ?? Get(body, "Method")?.ToString() ?? "";
            var parameters = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var (key, value) in Get(body, "Parameters") as JsonObject ?? new JsonObject())
                parameters[key] = value is JsonArray values ? values.Select(v => v?.ToString() ?? "").ToList() : new List<string> { value?.ToString() ?? "" };
            int page = Math.Max(1, (int?)Get(body, "Page") ?? 1), pageSize = Math.Max(1, (int?)Get(body, "PageSize") ?? 25);
            List<JsonNode>? rows;
            lock (dam) rows = dam.Search(name, parameters, BaseUrl(context), (string)context.Items["key"]!);
            if (rows == null) return Results.Json(new { Error = $"Unknown search '{name}'." }, statusCode: 400);
            var items = rows.Skip((int)Math.Min(int.MaxValue, (page - 1L) * pageSize)).Take(pageSize).ToArray();
            return Results.Json(new JsonObject { ["Items"] = new JsonArray(items), ["Total"] = rows.Count });
        });

        app.MapGet("/briveniacore/adminservice/api/metafields", () => { lock (dam) return Results.Json(dam.MetaFields()); });

        app.MapPost("/briveniacore/adminservice/api/metadata/editor", async (HttpContext context) =>
        {
            var request = await Body(context);
            lock (dam) return Results.Json(dam.EditorMetadata(request));
        });

        app.MapGet("/briveniacore/adminservice/api/tree/nodes/labelId/{labelId:int}", (int labelId) =>
        {
            lock (dam)
            {
                var nodes = dam.TreeNodes(labelId);
                return Results.Json(nodes, statusCode: (bool)nodes["hasError"]! ? 404 : 200);
            }
        });

        app.MapPost("/briveniacore/metadataservice/api/values", async (HttpContext context) =>
        {
            var updates = await JsonNode.ParseAsync(context.Request.Body) as JsonArray ?? new JsonArray();
            List<string> errors;
            lock (dam) errors = dam.ApplyMetadata(updates);
            return Results.Json(new { Errors = errors }, statusCode: errors.Count == 0 ? 200 : 400);
        });

        app.MapPost("/briveniacore/batchservice/api/batch", async (HttpContext context) =>
        {
            var batch = await Body(context);
            lock (dam)
            {
                var results = dam.ApplyBatch(batch, out var error);
                return results == null ? Results.Json(new { Error = error }, statusCode: 400) : Results.Json(results);
            }
        });

        app.MapPost("/briveniacore/uploadservice/api/upload", async (HttpContext context) =>
        {
            var fileName = Path.GetFileName(context.Request.Query["fileName"].ToString());
            if (string.IsNullOrEmpty(fileName)) return Results.Json(new { Error = "fileName is required." }, statusCode: 400);
            using var content = new MemoryStream();
            await context.Request.Body.CopyToAsync(content);
            lock (dam)
            {
                var asset = dam.Upload(fileName, (string)context.Items["user"]!, content.ToArray());
                return Results.Json(new { ItemId = asset.AssetId });
            }
        });

        app.MapMethods("/dmm3bwsv3/SearchService.js", new[] { "GET", "POST" }, (HttpContext context) =>
        {
            lock (dam)
                return context.Request.Query["method"].ToString() switch
                {
                    "GetSystemVersion" => Results.Json(new { Success = true, Result = new { dam.Version } }),
                    "GetSortFields" => Results.Json(new JsonObject
                    {
                        ["sortfields"] = new JsonArray((dam.Seed.SortFields.GetValueOrDefault(context.Request.Query["searchName"].ToString()) ?? new List<JsonObject>()).Select(s => s.DeepClone()).ToArray())
                    }),
                    var method => Results.Json(new { Success = false, Errors = $"Unknown method '{method}'." }, statusCode: 400)
                };
        });

        app.MapPost("/dmm3bwsv3/JobService.js", (HttpContext context) =>
        {
            if (context.Request.Query["method"] != "CropImageAssetToNewAsset") return Results.Json(new { Success = false, Errors = "Unknown method." }, statusCode: 400);
            int Query(string name) => int.TryParse(context.Request.Query[name], out var value) ? value : 0;
            lock (dam)
            {
                var itemId = dam.Crop(Query);
                return Results.Json(new { Success = itemId > 0, ItemId = itemId });
            }
        });

        app.MapGet("/dmm3bwsv3/{file}", (string file) =>
        {
            if (DamFiles.Parse(file) is not { } request) return Results.NotFound();
            lock (dam)
            {
                var asset = dam.FindAsset(request.assetId);
                var format = dam.Seed.MediaFormats.FirstOrDefault(f => f["MediaFormatId"]!.GetValue<int>() == request.format);
                if (request.assetId != -1 && asset == null || request.format != 0 && (format == null || asset != null && !DamState.FormatFits(format, asset.AssetType)))
                    return Results.NotFound();
                var title = asset == null ? "asset type placeholder" : dam.Title(asset, dam.Seed.DefaultLanguageId);
                var bytes = asset?.Content != null && (request.format == 0 || Path.GetExtension(asset.FileName).Equals(request.extension, StringComparison.OrdinalIgnoreCase))
                    ? asset.Content
                    : DamFiles.Placeholder(request.format == 0 && asset != null ? Path.GetExtension(asset.FileName) : request.extension, title);
                var contentType = new FileExtensionContentTypeProvider().TryGetContentType("f" + request.extension, out var type) ? type : "application/octet-stream";
                return Results.Bytes(bytes, contentType);
            }
        });

        app.MapGet("/briveniacore/integrationservice/api/v1/IntegrationEndpoints", () =>
        {
            lock (dam) return Results.Json(new JsonArray(dam.Endpoints.Select(e => (JsonNode)DamState.EndpointJson(e)).ToArray()));
        });

        app.MapPost("/briveniacore/integrationservice/api/v1/IntegrationEndpoints", async (HttpContext context) =>
        {
            var body = await Body(context);
            string name = Get(body, "Name")!.ToString(), url = Get(body, "Url")!.ToString();
            lock (dam)
            {
                if (dam.Endpoints.Any(e => e.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) return Results.Json(new { Error = $"An endpoint named '{name}' exists." }, statusCode: 409);
                var endpoint = new Endpoint
                {
                    Name = name, Url = url,
                    Subscriptions = DamState.Ints(Get(body, "Subscriptions")),
                    HeaderOptions = Get(body, "HeaderOptions")!.AsObject().ToDictionary(h => h.Key, h => h.Value?.ToString() ?? "")
                };
                dam.Endpoints.Add(endpoint);
                return Results.Json(DamState.EndpointJson(endpoint), statusCode: 201);
            }
        });

        // A DAM user's deletion of an asset: gone at once, then every endpoint subscribed to deletions is told (ChangeType 1).
        app.MapDelete("/api/assets/{id:int}", async (int id) =>
        {
            List<Endpoint> endpoints;
            lock (dam)
            {
                var asset = dam.FindAsset(id);
                if (asset == null) return Results.Json(new { Error = $"Asset {id} does not exist." }, statusCode: 404);
                dam.Seed.Assets.Remove(asset);
                endpoints = dam.Endpoints.Where(e => e.Subscriptions.Contains(DamState.AssetDeleted)).ToList();
            }
            var notified = new JsonArray();
            foreach (var endpoint in endpoints)
            {
                var notification = JsonSerializer.Serialize(new { ChangeType = DamState.AssetDeleted, Data = new { ItemId = id, AssetId = id } });
                using var message = new HttpRequestMessage(HttpMethod.Post, endpoint.Url) { Content = new StringContent(notification, Encoding.UTF8, "application/json") };
                foreach (var (name, value) in endpoint.HeaderOptions) message.Headers.TryAddWithoutValidation(name, value);
                try
                {
                    using var response = await Webhooks.SendAsync(message);
                    notified.Add(new JsonObject { ["Status"] = (int)response.StatusCode });
                }
                catch (Exception ex)
                {
                    notified.Add(new JsonObject { ["Error"] = ex.Message });
                }
            }
            return Results.Json(new JsonObject { ["AssetId"] = id, ["Notified"] = notified });
        });

        return app;
    }

    private static string BaseUrl(HttpContext context) => $"{context.Request.Scheme}://{context.Request.Host}/";

    private static async Task<JsonObject> Body(HttpContext context) => (await JsonNode.ParseAsync(context.Request.Body))!.AsObject();

    private static JsonNode? Get(JsonObject body, string name) => body.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase)).Value;
}
