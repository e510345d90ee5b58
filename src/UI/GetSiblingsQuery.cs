/*
 * Adds a content query named "DigiGetSiblings" that lists what the client returns as siblings of
 * the first requested reference. Each item is cloned as writable and renamed to its crop name, so
 * the list shows crops by name. Items that are not images become null entries.
 */
using System.Collections.Generic;
using System.Linq;
using Brivenia.Optimizely.Models.Media;
using EPiServer;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using EPiServer.Shell.ContentQuery;

namespace Brivenia.Optimizely.UI
{
    [ServiceConfiguration(typeof(IContentQuery))]
    public class GetSiblingsQuery : GetChildrenQuery
    {
        private readonly IBriveniaClient _client;

        public GetSiblingsQuery(IBriveniaClient client, IContentQueryHelper queryHelper, IContentRepository contentRepository, LanguageSelectorFactory languageSelectorFactory) : base(queryHelper, contentRepository, languageSelectorFactory)
        {
            _client = client;
        }

        public override string Name
        {
            get { return "DigiGetSiblings"; }
        }

        protected override IEnumerable<IContent> GetContent(ContentQueryParameters parameters)
        {
            return _client.GetSiblings(parameters.References.First()).Select(s =>
            {
                // CreateWritableClone gives a copy, so renaming it leaves the item returned by the
                // client unchanged.
                var newCrop = s.CreateWritableClone() as IBriveniaImage;
                if (newCrop != null)
                {
                    newCrop.Name = newCrop.CropName;
                    return newCrop;
                }

                return null;
            });
        }
    }
}
