// Stand-in for Optimizely CMS 12 (EPiServer.Shell.Search): search providers found by [SearchProvider], chosen by area.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Shell.Search
{
    [AttributeUsage(AttributeTargets.Class)]
    public class SearchProviderAttribute : Attribute { }

    public class Query
    {
        public Query(string searchQuery) { SearchQuery = searchQuery; }
        public string SearchQuery { get; set; }
        public int MaxResults { get; set; } = 10;
    }

    public class SearchResult
    {
        public SearchResult(string url, string title, string previewText) { Url = url; Title = title; PreviewText = previewText; }
        public string Url { get; set; }
        public string Title { get; set; }
        public string PreviewText { get; set; }
        public string IconCssClass { get; set; }
        public string Language { get; set; }
        public IDictionary<string, string> Metadata { get; } = new Dictionary<string, string>();
    }

    public interface ISearchProvider
    {
        string Area { get; }
        IEnumerable<SearchResult> Search(Query query);
    }

    /// <summary>The [SearchProvider] classes of the loaded assemblies, created from the container; the CMS search asks those of an area.</summary>
    public class SearchProvidersManager
    {
        private static readonly Lazy<IReadOnlyList<Type>> ProviderTypes = new Lazy<IReadOnlyList<Type>>(() =>
            ShellTypes.WithAttribute<SearchProviderAttribute>().Where(typeof(ISearchProvider).IsAssignableFrom).ToList());

        private readonly IServiceProvider _services;
        public SearchProvidersManager(IServiceProvider services) { _services = services; }

        public IEnumerable<ISearchProvider> GetProviders(string area) => ProviderTypes.Value
            .Select(t => (ISearchProvider)ActivatorUtilities.CreateInstance(_services, t))
            .Where(p => string.Equals(p.Area, area, StringComparison.OrdinalIgnoreCase));

        public IEnumerable<SearchResult> Search(string area, Query query) =>
            GetProviders(area).SelectMany(p => p.Search(query).Take(query.MaxResults));
    }
}
