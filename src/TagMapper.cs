/*
 * Keeps an in-memory list of tag-to-media-format mappings, where tags match without regard to
 * case. It is registered as a singleton, so mappings added once stay visible to every later
 * lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brivenia.Optimizely.Models;
using EPiServer.ServiceLocation;

namespace Brivenia.Optimizely
{
    [ServiceConfiguration(ServiceType = typeof(TagMapper), Lifecycle = ServiceInstanceScope.Singleton)]
    public class TagMapper
    {
        IBriveniaClient _client { get; set; }

        List<TagMapping> _mappedTags { get; set; }

        public TagMapper(IBriveniaClient client)
        {
            _client = client;
            _mappedTags = new List<TagMapping>();
        }

        /// <summary>
        /// Returns the format of the highest-priority mapping for the lowercased tag, or null if
        /// there is none. When priorities are equal, the mapping added first wins because the sort
        /// is stable.
        /// </summary>
        public string GetMediaFormatForTag(string Tag)
        {
            return _mappedTags
                .Where(tm => tm.Tag == Tag.ToLower())
                .OrderByDescending(tm => tm.Priority)
                .FirstOrDefault()?.Format;

        }

        public void AddMediaFormatMapping(string Tag, string format, int priority)
        {
            // Tags are stored lowercased so lookups ignore case; adding the same tag again keeps
            // both entries.
            _mappedTags.Add(new TagMapping() { Tag = Tag.ToLower(), Format = format, Priority = priority });
        }

    }
}
