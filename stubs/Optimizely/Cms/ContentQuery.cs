// Stand-in for Optimizely CMS 12 (EPiServer.Cms.Shell.UI.Rest.ContentQuery): the content queries of the edit UI's content stores.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using EPiServer.Core;
using EPiServer.Shell.ContentQuery;
using EPiServer.Shell.Rest;
using EPiServer.Shell.Services.Rest;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;

namespace EPiServer.Cms.Shell.UI.Rest.ContentQuery
{
    /// <summary>The parameters of a content query: every request parameter, the reference(s), the range and the sort.</summary>
    public class ContentQueryParameters : IQueryParameters
    {
        public NameValueCollection AllParameters { get; set; } = new NameValueCollection();
        public ContentReference ReferenceId { get; set; }
        public IEnumerable<ContentReference> References { get; set; }
        public ItemRange Range { get; set; } = new ItemRange();
        public IEnumerable<SortColumn> SortColumns { get; set; }

        /// <summary>As the CMS's content store reads them: query string parameters ("referenceId", "references",
        /// "typeIdentifiers", ...), the Range header ("items=0-24").</summary>
        public static ContentQueryParameters FromRequest(HttpRequest request)
        {
            var parameters = new ContentQueryParameters { Range = ItemRange.ReadHeaderFrom(request) };
            foreach (var pair in request.Query)
                foreach (var value in pair.Value) parameters.AllParameters.Add(pair.Key, value);
            if (ContentReference.TryParse(parameters.AllParameters["referenceId"], out var referenceId)) parameters.ReferenceId = referenceId;
            var references = parameters.AllParameters.GetValues("references")?.SelectMany(v => v.Split(',')).Select(ContentReference.Parse).ToList();
            parameters.References = references ?? (parameters.ReferenceId == null ? null : new List<ContentReference> { parameters.ReferenceId });
            return parameters;
        }
    }

    public class ContentRange : QueryRange<IContent>
    {
        public ContentRange(IEnumerable<IContent> items, ItemRange range) : base(items, range) { }
    }

    public interface IContentQueryHelper
    {
        /// <summary>The content of the parameters' type identifiers in the requested range.</summary>
        ContentRange GetRange(IEnumerable<IContent> content, ContentQueryParameters parameters);
    }

    internal class ContentQueryHelper : IContentQueryHelper
    {
        public ContentRange GetRange(IEnumerable<IContent> content, ContentQueryParameters parameters)
        {
            var items = content.Where(c => c != null);
            var typeIdentifiers = parameters.AllParameters.GetValues("typeIdentifiers");
            if (typeIdentifiers != null) items = items.Where(c => TypeIdentifiers(c.GetType()).Intersect(typeIdentifiers, StringComparer.OrdinalIgnoreCase).Any());
            var list = items.ToList();
            var start = parameters.Range?.Start ?? 0;
            var page = parameters.Range?.End == null ? list.Skip(start).ToList() : list.Skip(start).Take(parameters.Range.End.Value - start + 1).ToList();
            return new ContentRange(page, new ItemRange { Start = start, End = start + page.Count - 1, Total = list.Count });
        }

        /// <summary>"episerver.core.contentfolder", ...: the lower-case full names of the type, its base types and interfaces.</summary>
        private static IEnumerable<string> TypeIdentifiers(Type type)
        {
            for (var t = type; t != null; t = t.BaseType) yield return t.FullName?.ToLowerInvariant();
            foreach (var i in type.GetInterfaces()) yield return i.FullName?.ToLowerInvariant();
        }
    }

    /// <summary>The CMS's "getchildren" query: the children of ReferenceId.</summary>
    public class GetChildrenQuery : IContentQuery
    {
        /// <summary>
        /// The language selector factory is ignored in this stub, so children come back in whatever
        /// language the repository picks. The CMS's query instead loads children with a language
        /// selector built from that factory.
        /// </summary>
        public GetChildrenQuery(IContentQueryHelper queryHelper, IContentRepository contentRepository, LanguageSelectorFactory languageSelectorFactory)
        {
            QueryHelper = queryHelper;
            ContentRepository = contentRepository;
        }

        protected IContentQueryHelper QueryHelper { get; }
        protected IContentRepository ContentRepository { get; }

        public virtual string Name => "getchildren";
        public virtual int Rank => 0;

        public virtual QueryRange<IContent> ExecuteQuery(IQueryParameters parameters)
        {
            var contentParameters = (ContentQueryParameters)parameters;
            return QueryHelper.GetRange(GetContent(contentParameters), contentParameters);
        }

        protected virtual IEnumerable<IContent> GetContent(ContentQueryParameters parameters) =>
            ContentRepository.GetChildren<IContent>(parameters.ReferenceId);
    }

    /// <summary>Chooses the content query of a name (the highest rank among those of that name).</summary>
    public class ContentQueryResolver
    {
        private readonly IServiceProvider _services;
        public ContentQueryResolver(IServiceProvider services) { _services = services; }

        public IContentQuery GetQuery(string name) => _services.GetServices<IContentQuery>()
            .Where(q => string.Equals(q.Name, name, StringComparison.OrdinalIgnoreCase)).OrderByDescending(q => q.Rank).FirstOrDefault();
    }
}
