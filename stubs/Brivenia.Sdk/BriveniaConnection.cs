// Stand-in for the Brivenia DAM .NET SDK (Brivenia): connection settings, service registration and the core services.
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Brivenia.BatchUpdate;
using Brivenia.HttpAbstraction;
using Brivenia.Metadata;
using Brivenia.Models;
using Brivenia.Models.Search;
using Microsoft.Extensions.DependencyInjection;

namespace Brivenia
{
    /// <summary>Where and as whom the SDK reaches the DAM.</summary>
    public class BriveniaConnection
    {
        public string BaseUrl { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public static class BriveniaServiceCollectionExtensions
    {
        /// <summary>Registers the SDK's services for the given DAM connection.</summary>
        public static IServiceCollection AddBrivenia(this IServiceCollection services, BriveniaConnection connection)
        {
            services.AddSingleton(connection ?? new BriveniaConnection());
            services.AddSingleton<DamHttp>();
            services.AddSingleton<IDamAuthenticationService, DamAuthenticationService>();
            services.AddSingleton<ISearchService, SearchService>();
            services.AddSingleton<IUploadService, UploadService>();
            services.AddSingleton<IMetaFieldService, MetaFieldService>();
            services.AddSingleton<IMetadataValueService, MetadataValueService>();
            services.AddSingleton<IBatchUpdateClient, BatchUpdateClient>();
            services.AddSingleton<ServiceHttpWrapper>();
            return services;
        }
    }

    public interface IDamAuthenticationService
    {
        /// <summary>The access key of the configured user (logs in when there is none yet).</summary>
        Task<string> GetAccessKey();
    }

    public interface ISearchService
    {
        /// <summary>Runs a named search of the DAM.</summary>
        Task<SearchResponse<T>> Search<T>(SearchParameters parameters);
    }

    public interface IUploadService
    {
        /// <summary>Uploads a file as a new asset; the answer holds the new item id.</summary>
        Task<UploadResponse> Upload(Stream stream, string fileName, string computerName, IUploadProgressListener listener = null);
    }

    internal class DamAuthenticationService : IDamAuthenticationService
    {
        private readonly DamHttp http;
        public DamAuthenticationService(DamHttp http) => this.http = http;
        public Task<string> GetAccessKey() => http.GetAccessKeyAsync();
    }

    internal class SearchService : ISearchService
    {
        private readonly DamHttp http;
        public SearchService(DamHttp http) => this.http = http;

        public Task<SearchResponse<T>> Search<T>(SearchParameters parameters) =>
            http.SendJsonAsync<SearchResponse<T>>(HttpMethod.Post, "briveniacore/searchservice/api/search", parameters);
    }

    internal class UploadService : IUploadService
    {
        private readonly DamHttp http;
        public UploadService(DamHttp http) => this.http = http;

        public async Task<UploadResponse> Upload(Stream stream, string fileName, string computerName, IUploadProgressListener listener = null)
        {
            var buffer = new MemoryStream();
            await stream.CopyToAsync(buffer);
            var bytes = buffer.ToArray();
            var path = "briveniacore/uploadservice/api/upload?fileName=" + System.Uri.EscapeDataString(fileName ?? "unknown")
                       + "&computerName=" + System.Uri.EscapeDataString(computerName ?? string.Empty);
            return await http.SendJsonAsync<UploadResponse>(HttpMethod.Post, path, null, () => new ByteArrayContent(bytes));
        }
    }
}

namespace Brivenia.Models
{
    public class UploadResponse
    {
        public int ItemId { get; set; }
    }

    public interface IUploadProgressListener
    {
    }
}

namespace Brivenia.Models.Search
{
    /// <summary>A named search of the DAM (or a search-service method), its page and its parameters.</summary>
    public class SearchParameters
    {
        public SearchParameters(string searchName, int page, int pageSize, string method)
        {
            SearchName = searchName;
            Page = page;
            PageSize = pageSize;
            Method = method;
        }

        public string SearchName { get; }
        public string Method { get; }
        public int Page { get; set; }
        public int PageSize { get; set; }
        public Dictionary<string, List<string>> Parameters { get; } = new();

        public SearchParameters Add(string key, string value)
        {
            if (value != null) Parameters[key] = new List<string> { value };
            return this;
        }

        public SearchParameters Add(string key, int value) => Add(key, value.ToString(System.Globalization.CultureInfo.InvariantCulture));

        public SearchParameters Add(string key, IEnumerable<int> values) => Add(key, System.Linq.Enumerable.Select(values, v => v.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        public SearchParameters Add(string key, IEnumerable<string> values)
        {
            Parameters[key] = new List<string>(values);
            return this;
        }

        public SearchParameters SetDateBetween(string key, System.DateTime from, System.DateTime to) =>
            Add(key, new[] { from.ToString("o"), to.ToString("o") });
    }

    public class SearchResponse<T>
    {
        public List<T> Items { get; set; } = new();
        public int Total { get; set; }
    }
}
