// Stand-in for Optimizely CMS 12 (the edit and admin UI): plain HTTP operations under /host/, each calling the one host service the UI calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using EPiServer;
using EPiServer.Cms.Shell.UI.Rest;
using EPiServer.Cms.Shell.UI.Rest.Capabilities;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery;
using EPiServer.Cms.TinyMce.Core;
using EPiServer.Core;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Enterprise;
using EPiServer.Framework.Blobs;
using EPiServer.Notification;
using EPiServer.Scheduler;
using EPiServer.Security;
using EPiServer.Shell;
using EPiServer.Shell.ObjectEditing;
using EPiServer.Shell.Search;
using EPiServer.Shell.Services.Rest;
using EPiServer.Shell.ViewComposition;
using EPiServer.Web.Routing;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace Microsoft.AspNetCore.Builder
{
    /// <summary>The operations of the edit and admin UI, for a signed-in editor or admin; ?lang= sets the content language.</summary>
    public static class CmsOperations
    {
        private static readonly object Skip = new object();

        public static IEndpointRouteBuilder MapCmsOperations(this IEndpointRouteBuilder endpoints)
        {
            var host = endpoints.MapGroup("/host").RequireAuthorization(p => p.RequireRole("WebEditors", "WebAdmins")).AddEndpointFilter((invocation, next) =>
            {
                var language = Query(invocation.HttpContext, "lang");
                if (!string.IsNullOrEmpty(language)) Service<IContentLanguageAccessor>(invocation.HttpContext).Language = new CultureInfo(language);
                return next(invocation);
            });

            host.MapGet("/content/{reference}", (HttpContext context, string reference) => Run(() => Describe(context, Load(context, reference))));

            host.MapPost("/content/{reference}/save", (HttpContext context, string reference) => WithBody(context, body =>
            {
                var content = Load(context, reference);
                if (content is IReadOnly readOnly) content = (IContent)readOnly.CreateWritableClone();
                return Save(context, content, body);
            }));

            host.MapPost("/content/{reference}/create", (HttpContext context, string reference) => WithBody(context, body =>
            {
                var type = Service<IContentTypeRepository>(context).Load(Query(context, "type") ?? "") ?? throw new ArgumentException("No content type " + Query(context, "type"));
                var content = Service<IContentRepository>(context).GetDefault<IContent>(ContentReference.Parse(reference), type.ID, LanguageSelector.AutoDetect());
                content.Name = Query(context, "name") ?? type.Name;
                return Save(context, content, body);
            }));

            host.MapPost("/content/{reference}/copy", (HttpContext context, string reference) => Run(() =>
                Link(Service<IContentRepository>(context).Copy(ContentReference.Parse(reference), ContentReference.Parse(Query(context, "to")), AccessLevel.Read, AccessLevel.Create, false))));

            host.MapGet("/query/{name}", (HttpContext context, string name) => Run(() =>
            {
                var query = Service<ContentQueryResolver>(context).GetQuery(name);
                if (query == null) return Error(404, "No content query " + name);
                var range = query.ExecuteQuery(ContentQueryParameters.FromRequest(context.Request));
                range.Range?.WriteHeaderTo(context.Response);
                return range.Items.Select(c => new { contentLink = c.ContentLink?.ToString(), name = c.Name, typeName = c.GetType().Name, parentLink = c.ParentLink?.ToString() }).ToList();
            }));

            host.MapGet("/search/{**area}", (HttpContext context, string area) => Run(() =>
                Service<SearchProvidersManager>(context).Search(area, new Query(Query(context, "q") ?? "")).ToList()));

            host.MapPost("/upload/{reference}", async (HttpContext context, string reference) =>
            {
                var file = context.Request.HasFormContentType ? (await context.Request.ReadFormAsync()).Files.FirstOrDefault() : null;
                return file == null ? Error(400, "The form holds no file.") : Run(() =>
                {
                    var repository = Service<IContentRepository>(context);
                    // The media type for the file's extension, as the CMS's media resolver chooses it (here by its MIME type).
                    var mime = new MediaData { Name = file.FileName }.MimeType;
                    // Only ImageData, VideoData or MediaData can be chosen here; the CMS's
                    // ContentMediaResolver picks the site's media type whose MediaDescriptor lists
                    // the extension.
                    var type = Service<IContentTypeRepository>(context).Load(mime.StartsWith("image/") ? typeof(ImageData) : mime.StartsWith("video/") ? typeof(VideoData) : typeof(MediaData));
                    var content = repository.GetDefault<IContentMedia>(ContentReference.Parse(reference), type.ID, LanguageSelector.AutoDetect());
                    content.Name = Path.GetFileName(file.FileName);
                    var blob = Service<IBlobFactory>(context).CreateBlob(content.BinaryDataContainer, Path.GetExtension(file.FileName));
                    using (var stream = file.OpenReadStream()) blob.Write(stream);
                    content.BinaryData = blob;
                    return Link(repository.Save(content, SaveAction.Publish));
                }, refused: 500);
            });

            endpoints.MapPost("/host/jobs/{name}", (HttpContext context, string name) => Run(() =>
                Service<ScheduledJobExecutor>(context).Run(name) is { } item ? new { succeeded = item.Succeeded, message = item.Message } : Error(404, "No scheduled job " + name)))
                .RequireAuthorization(p => p.RequireRole("WebAdmins"));

            host.MapGet("/notifications", (HttpContext context) => Run(() => Service<DefaultNotifier>(context).Messages));

            host.MapPost("/export/{reference}", (HttpContext context, string reference) => Run(() =>
            {
                var package = new MemoryStream();
                var result = Service<DataExporter>(context).Export(package, new[] { new ExportSource(ContentReference.Parse(reference)) });
                context.Response.Headers["X-Export-Blobs"] = $"{result.Blobs} exported, {result.SkippedBlobs} skipped";
                return result.Aborted ? new { aborted = true } : Results.Bytes(package.ToArray(), "application/json");
            }));

            host.MapPost("/import", async (HttpContext context) =>
            {
                var package = new MemoryStream();
                await context.Request.Body.CopyToAsync(package);
                package.Position = 0;
                return Run(() =>
                {
                    var destination = Query(context, "to") is { } to ? ContentReference.Parse(to) : ContentReference.StartPage;
                    var result = Service<DataImporter>(context).Import(package, destination, Query(context, "keepIdentity") == "true");
                    return new { aborted = result.Aborted, imported = result.Content.Select(g => Service<IContentLoader>(context).Get<IContent>(g).ContentLink.ToString()).ToList() };
                });
            });

            host.MapGet("/ui/{part}", (HttpContext context, string part) => Run(() => part switch
            {
                "components" => Service<ComponentRegistry>(context).List().Cast<object>().ToList(),
                "repositories" => context.RequestServices.GetServices<IContentRepositoryDescriptor>().Select(d => new
                {
                    d.Key, d.Name, roots = d.Roots?.Select(r => r.ToString()), d.ContainedTypes, d.LinkableTypes, d.MainNavigationTypes, d.CreatableTypes, d.SearchArea
                }).ToList(),
                "views" => context.RequestServices.GetServices<ViewConfiguration>().Cast<object>().ToList(),
                "descriptors" => Service<UIDescriptorRegistry>(context).UIDescriptors.Cast<object>().ToList(),
                "tinymce" => Service<IOptions<TinyMceConfiguration>>(context).Value.Default().GetSettings(),
                "selection" => Selections(context),
                _ => Error(404, $"No UI part '{part}'.")
            }));
            return endpoints;
        }

        private static T Service<T>(HttpContext context) => context.RequestServices.GetRequiredService<T>();
        private static string Query(HttpContext context, string name) => context.Request.Query.TryGetValue(name, out var value) ? value.ToString() : null;
        private static object Link(ContentReference link) => new { contentLink = link?.ToString() };
        private static IResult Error(int status, string message) => Results.Json(new { error = message }, RestResult.Options, statusCode: status);

        /// <summary>The operation's answer as JSON, or its exception's message: 404 not found, 400 bad input or a refusal, else 500.</summary>
        private static IResult Run(Func<object> operation, int refused = 400)
        {
            try
            {
                var result = operation();
                return result as IResult ?? Results.Json(result, RestResult.Options);
            }
            catch (Exception e)
            {
                while (e is AggregateException or TargetInvocationException && e.InnerException != null) e = e.InnerException;
                return Error(e is ContentNotFoundException ? 404 : e is EPiServerException ? refused : e is FormatException or ArgumentException or JsonException ? 400 : 500, e.Message);
            }
        }

        private static async Task<IResult> WithBody(HttpContext context, Func<string, object> operation)
        {
            using var reader = new StreamReader(context.Request.Body);
            var body = await reader.ReadToEndAsync();
            return Run(() => operation(body));
        }

        private static IContent Load(HttpContext context, string reference) =>
            Service<IContentLoader>(context).Get<IContent>(ContentReference.Parse(reference), LanguageSelector.AutoDetect());

        /// <summary>Sets the body's properties and saves as the UI does: through the content change manager when there is one.</summary>
        private static object Save(HttpContext context, IContent content, string body)
        {
            SetProperties(content, body);
            var action = Enum.Parse<SaveAction>(Query(context, "action") ?? "Save", true);
            return Link(context.RequestServices.GetService<IContentChangeManager>() is { } manager ? manager.Save(content, action) : Service<IContentRepository>(context).Save(content, action));
        }

        private static object Describe(HttpContext context, IContent content)
        {
            var acl = (content as IContentSecurable)?.GetContentSecurityDescriptor();
            string url;
            try { url = Service<UrlResolver>(context).GetUrl(content.ContentLink, Service<IContentLanguageAccessor>(context).Language?.Name); }
            catch (Exception) { url = null; }
            return new
            {
                contentLink = content.ContentLink?.ToString(), name = content.Name, typeName = content.GetType().Name, parentLink = content.ParentLink?.ToString(),
                contentGuid = content.ContentGuid, routeSegment = (content as IRoutable)?.RouteSegment, url, isReadOnly = (content as IReadOnly)?.IsReadOnly ?? false,
                accessLevel = acl?.Entries.Any() == true ? Enum.GetValues<AccessLevel>().Where(l => l < AccessLevel.FullAccess && acl.HasAccess(context.User, l)).Aggregate(AccessLevel.NoAccess, (all, l) => all | l).ToString() : null,
                capabilities = Service<ContentCapabilityResolver>(context).ResolveCapabilities(content),
                properties = Properties(content)
            };
        }

        /// <summary>The public properties with simple values (references, languages, blobs as strings; lists of those).</summary>
        private static IDictionary<string, object> Properties(IContent content)
        {
            var properties = new SortedDictionary<string, object>();
            foreach (var info in content.GetType().GetProperties(BindingFlags.Public | BindingFlags.Instance).Where(p => p.CanRead && p.GetIndexParameters().Length == 0 && p.Name != nameof(IContentData.Property)))
            {
                object value;
                try { value = Simple(info.GetValue(content)); }
                catch (Exception) { continue; }
                if (value != Skip) properties[info.Name] = value;
            }
            return properties;
        }

        private static object Simple(object value) => value switch
        {
            null => null,
            string or bool or DateTime or DateTimeOffset or Guid or decimal => value,
            Enum or ContentReference or Uri => value.ToString(),
            CultureInfo culture => culture.Name,
            Blob blob => blob.ID?.ToString(),
            IEnumerable list => list.Cast<object>().Select(Simple).Where(v => v != Skip).ToList(),
            _ => value.GetType().IsPrimitive ? value : Skip
        };

        /// <summary>Sets each property of the JSON object, converted to the property's type.</summary>
        private static void SetProperties(IContent content, string body)
        {
            if (string.IsNullOrWhiteSpace(body)) return;
            foreach (var (name, node) in JsonNode.Parse(body) as JsonObject ?? throw new ArgumentException("The body is not a JSON object."))
            {
                var property = content.Property[name] ?? throw new ArgumentException($"{content.GetType().Name} has no property '{name}'.");
                property.Value = FromJson(node, property.PropertyValueType);
            }
        }

        private static object FromJson(JsonNode node, Type type)
        {
            if (node == null) return null;
            if (type == typeof(ContentReference)) return ContentReference.Parse(node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString());
            if (node is not JsonArray array || type == typeof(string) || !type.IsGenericType || !typeof(IEnumerable).IsAssignableFrom(type)) return node.Deserialize(type, JsonSerializerOptions.Web);
            var element = type.GetGenericArguments()[0];
            var list = (IList)Activator.CreateInstance(typeof(List<>).MakeGenericType(element));
            foreach (var item in array) list.Add(FromJson(item, element));
            return list;
        }

        private static object Selections(HttpContext context)
        {
            var name = Query(context, "factory");
            var type = CmsAssemblies.Find().Select(a => a.GetType(name ?? "", false)).FirstOrDefault(t => t != null && typeof(ISelectionFactory).IsAssignableFrom(t))
                ?? throw new ArgumentException($"No selection factory '{name}'.");
            var factory = (ISelectionFactory)ActivatorUtilities.CreateInstance(context.RequestServices, type);
            return factory.GetSelections(new ExtendedMetadata()).ToList();
        }
    }
}
