// Stand-in for the Brivenia DAM .NET SDK (Brivenia.HttpAbstraction): the HTTP layer, access keys and REST requests to the DAM's services.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Brivenia.Helpers;
using Brivenia.Logging;

namespace Brivenia.HttpAbstraction
{
    public enum ServiceType
    {
        AdminService,
        JobService
    }

    /// <summary>Hands out a client and a request for a path of one of the DAM's services.</summary>
    public class ServiceHttpWrapper
    {
        private readonly DamHttp http;

        public ServiceHttpWrapper(DamHttp http) => this.http = http;

        public (ServiceHttpClient client, ServiceHttpRequest request) GetClientAndRequest(ServiceType serviceType, string path)
        {
            var root = serviceType == ServiceType.AdminService ? "briveniacore/adminservice/" : "dmm3bwsv3/";
            return (new ServiceHttpClient(http), new ServiceHttpRequest(http.Url(root + path.TrimStart('/'))));
        }

        public (ServiceHttpClient client, ServiceHttpRequest request) GetSearchServiceClient() =>
            GetClientAndRequest(ServiceType.JobService, "SearchService.js");
    }

    public class ServiceHttpRequest
    {
        private readonly string url;
        private readonly List<KeyValuePair<string, string>> query = new();

        public ServiceHttpRequest(string url) => this.url = url;

        internal string AccessKey { get; set; }

        internal string Url => query.Count == 0 ? url :
            url + (url.Contains('?') ? "&" : "?") + string.Join("&", query.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value)));

        public ServiceHttpRequest AddQueryParameter(string name, object value)
        {
            query.Add(new KeyValuePair<string, string>(name, Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture) ?? string.Empty));
            return this;
        }

        internal object Body { get; private set; }

        public ServiceHttpRequest AddJsonBody(object body)
        {
            Body = body;
            return this;
        }
    }

    public class ServiceHttpResponse<T>
    {
        public T Data { get; set; }
        public bool IsSuccessful { get; set; }
        public Exception Exception { get; set; }
    }

    /// <summary>Sends a <see cref="ServiceHttpRequest"/>; never throws, the answer tells how it went.</summary>
    public class ServiceHttpClient
    {
        private readonly DamHttp http;

        public ServiceHttpClient(DamHttp http) => this.http = http;

        public Task<ServiceHttpResponse<T>> GetAsync<T>(ServiceHttpRequest request) => SendAsync<T>(HttpMethod.Get, request);

        public Task<ServiceHttpResponse<T>> PostAsync<T>(ServiceHttpRequest request) => SendAsync<T>(HttpMethod.Post, request);

        private async Task<ServiceHttpResponse<T>> SendAsync<T>(HttpMethod method, ServiceHttpRequest request)
        {
            var result = new ServiceHttpResponse<T>();
            try
            {
                using var response = await http.SendAsync(method, request.Url, request.Body == null ? null : () => SdkJson.Content(request.Body), request.AccessKey);
                var text = await response.Content.ReadAsStringAsync();
                if (text.Length > 0 && (text[0] == '{' || text[0] == '[')) result.Data = JsonSerializer.Deserialize<T>(text, SdkJson.Options);
                result.IsSuccessful = response.IsSuccessStatusCode;
                if (!result.IsSuccessful) result.Exception = new HttpRequestException($"{method} {request.Url} answered {(int)response.StatusCode}: {text}", null, response.StatusCode);
            }
            catch (Exception ex)
            {
                result.IsSuccessful = false;
                result.Exception = ex;
            }
            if (result.Exception != null) http.Logger.LogError(result.Exception.Message);
            return result;
        }
    }

    /// <summary>The SDK's one way to the DAM: absolute URLs, log-in, the access key on each request (renewed once on 401).</summary>
    public class DamHttp
    {
        private static readonly HttpClient Client = new();
        private readonly BriveniaConnection connection;
        private readonly SemaphoreSlim gate = new(1, 1);
        private string accessKey;

        public DamHttp(BriveniaConnection connection, ILogger<DamHttp> logger)
        {
            this.connection = connection;
            Logger = logger;
        }

        internal ILogger<DamHttp> Logger { get; }

        internal string Url(string path) => connection.BaseUrl.TrimEnd('/') + "/" + path;

        internal async Task<string> GetAccessKeyAsync(string staleKey = null)
        {
            await gate.WaitAsync();
            try
            {
                if (accessKey != null && accessKey != staleKey) return accessKey;
                using var response = await Client.PostAsync(Url("briveniacore/authservice/api/login"),
                    SdkJson.Content(new { connection.Username, connection.Password }));
                var text = await response.Content.ReadAsStringAsync();
                if (!response.IsSuccessStatusCode) throw new HttpRequestException($"Log-in to the DAM as '{connection.Username}' failed ({(int)response.StatusCode}): {text}", null, response.StatusCode);
                accessKey = JsonDocument.Parse(text).RootElement.GetProperty("AccessKey").GetString();
                return accessKey;
            }
            finally
            {
                gate.Release();
            }
        }

        internal async Task<HttpResponseMessage> SendAsync(HttpMethod method, string url, Func<HttpContent> content, string key = null)
        {
            key ??= await GetAccessKeyAsync();
            for (var attempt = 0; ; attempt++)
            {
                var message = new HttpRequestMessage(method, url) { Content = content?.Invoke() };
                message.Headers.TryAddWithoutValidation("Authorization", "AccessKey " + key);
                var response = await Client.SendAsync(message);
                if (response.StatusCode != HttpStatusCode.Unauthorized || attempt > 0) return response;
                response.Dispose();
                key = await GetAccessKeyAsync(key);
            }
        }

        /// <summary>Sends JSON (or the given content) and reads the JSON answer; throws when the DAM refuses.</summary>
        internal async Task<T> SendJsonAsync<T>(HttpMethod method, string path, object body, Func<HttpContent> content = null)
        {
            var url = Url(path);
            using var response = await SendAsync(method, url, content ?? (body == null ? null : () => SdkJson.Content(body)));
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode) throw new HttpRequestException($"{method} {url} answered {(int)response.StatusCode}: {text}", null, response.StatusCode);
            return JsonSerializer.Deserialize<T>(text, SdkJson.Options);
        }
    }
}

namespace Brivenia.Extensions
{
    public static class ServiceHttpRequestExtensions
    {
        /// <summary>Sends the request with the given access key.</summary>
        public static HttpAbstraction.ServiceHttpRequest AddAccessKey(this HttpAbstraction.ServiceHttpRequest request, string accessKey)
        {
            request.AccessKey = accessKey;
            return request;
        }
    }
}

namespace Brivenia.Helpers
{
    /// <summary>The JSON form of the SDK's requests and answers: names as written, public fields too, enums by name.</summary>
    internal static class SdkJson
    {
        public static readonly JsonSerializerOptions Options = new()
        {
            IncludeFields = true,
            Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() }
        };

        public static HttpContent Content(object body) =>
            new StringContent(JsonSerializer.Serialize(body, body.GetType(), Options), Encoding.UTF8, "application/json");
    }
}

namespace Brivenia.Logging
{
    public interface ILogger<T>
    {
        void LogError(string message);
    }

    public class ConsoleLogger<T> : ILogger<T>
    {
        public void LogError(string message) => Console.Error.WriteLine($"[Brivenia SDK] {typeof(T).Name}: {message}");
    }
}
