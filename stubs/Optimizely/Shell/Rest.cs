// Stand-in for Optimizely CMS 12 (EPiServer.Shell.Services.Rest, EPiServer.Shell.Rest, EPiServer.Shell.ContentQuery): REST stores, item ranges, content queries.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EPiServer.Core;
using EPiServer.Shell.Rest;
using EPiServer.Shell.Services.Rest;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ApplicationModels;

namespace EPiServer.Shell.Services.Rest
{
    /// <summary>Marks a controller as the REST store of that name. Routes its actions as
    /// /episerver/{module}/stores/{storeName}/{action}, the store URL the CMS gives a module's store plus the action.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class RestStoreAttribute : Attribute, IControllerModelConvention
    {
        public RestStoreAttribute(string storeName) { StoreName = storeName; }
        public string StoreName { get; }

        public void Apply(ControllerModel controller)
        {
            foreach (var selector in controller.Selectors)
            {
                selector.AttributeRouteModel = new AttributeRouteModel(new RouteAttribute($"episerver/{{module}}/stores/{StoreName}/[action]"));
            }
        }
    }

    public abstract class RestControllerBase : Controller
    {
        [NonAction]
        public virtual RestResult Rest(object data) => new RestResult { Data = data };
    }

    public abstract class RestResultBase : ActionResult { }

    /// <summary>The data as JSON (camel-case names, cycles left out).</summary>
    public class RestResult : RestResultBase
    {
        internal static readonly JsonSerializerOptions Options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            ReferenceHandler = ReferenceHandler.IgnoreCycles,
            Converters = { new NameConverter<CultureInfo>(c => c.Name), new NameConverter<Type>(t => t.FullName) },
        };

        public object Data { get; set; }

        public override async Task ExecuteResultAsync(ActionContext context)
        {
            var response = context.HttpContext.Response;
            response.ContentType = "application/json; charset=utf-8";
            await JsonSerializer.SerializeAsync(response.Body, Data, Data?.GetType() ?? typeof(object), Options);
        }

        private class NameConverter<T> : JsonConverter<T>
        {
            private readonly Func<T, string> _name;
            public NameConverter(Func<T, string> name) { _name = name; }
            public override bool CanConvert(Type typeToConvert) => typeof(T).IsAssignableFrom(typeToConvert);
            public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) => throw new NotSupportedException();
            public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options) => writer.WriteStringValue(_name(value));
        }
    }

    public class RestStatusCodeResult : RestResultBase
    {
        public RestStatusCodeResult(HttpStatusCode statusCode) { StatusCode = (int)statusCode; }
        public int StatusCode { get; }

        public override Task ExecuteResultAsync(ActionContext context)
        {
            context.HttpContext.Response.StatusCode = StatusCode;
            return Task.CompletedTask;
        }
    }

    /// <summary>A range of items, as the CMS's stores send it in the Range header ("items=0-24") and answer it in Content-Range.</summary>
    public class ItemRange
    {
        public int? Start { get; set; }
        public int? End { get; set; }
        public int? Total { get; set; }

        public static ItemRange ReadHeaderFrom(HttpRequest request)
        {
            var match = Regex.Match(request?.Headers["Range"].ToString() ?? "", @"items=(\d+)-(\d+)");
            return match.Success
                ? new ItemRange { Start = int.Parse(match.Groups[1].Value), End = int.Parse(match.Groups[2].Value) }
                : new ItemRange();
        }

        public void WriteHeaderTo(HttpResponse response) =>
            response.Headers["Content-Range"] = $"items {Start ?? 0}-{End ?? 0}/{Total?.ToString() ?? "*"}";
    }

    public class SortColumn { }
}

namespace EPiServer.Shell.Rest
{
    public class QueryRange<T>
    {
        public QueryRange(IEnumerable<T> items, ItemRange range) { Items = items; Range = range; }
        public IEnumerable<T> Items { get; }
        public ItemRange Range { get; }
    }
}

namespace EPiServer.Shell.ContentQuery
{
    public interface IQueryParameters
    {
        ItemRange Range { get; set; }
        IEnumerable<SortColumn> SortColumns { get; set; }
    }

    /// <summary>A query of the edit UI's content stores, chosen by Name; among queries of one name the highest Rank answers.</summary>
    public interface IContentQuery
    {
        string Name { get; }
        int Rank { get; }
        QueryRange<IContent> ExecuteQuery(IQueryParameters parameters);
    }
}
