/*
 * Holds the criteria for an asset search and can fill them from a free-form query string such as
 * "type=4,5 crop=wide". ParseQuery first normalises the spacing around each "=". It then pulls out
 * every key=value pair with a regular expression, resolves "crop", "type" and "sort" against the
 * client configuration, and stores any other key as an optional filter. Whatever text is left
 * becomes the free text. GetCacheKey flattens the same state into one string, with lists sorted so
 * that equal queries share a cache entry, and the fluent methods return the same instance so calls
 * can be chained.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brivenia.Optimizely.Helpers.Internal;
using EPiServer.Core;
using EPiServer.ServiceLocation;

namespace Brivenia.Optimizely.Models
{
    public class AssetQueryParameters
    {
        public IList<int>? AssetIds { get; set; }

        /// <summary>
        /// Creates the id list on first use, appends the id converted from the reference and
        /// returns this instance for chaining.
        /// </summary>
        public AssetQueryParameters AssetsById(ContentReference Asset)
        {
            if (AssetIds == null)
            {
                AssetIds = new List<int>();
            }
            AssetIds.Add(ConversionHelper.GetAssetIdFromReference(Asset));
            return this;
        }

        public IList<ContentReference>? FoldersToSearch { get; set; }

        public IList<int>? AssetTypes { get; set; }

        public string? CropName { get; set; }

        public string? Sort { get; set; }

        public string? FreeText { get; set; }

        public Dictionary<string, string>? OptionalFilters { get; set; }

        public int Limit { get; set; }

        public int Page { get; set; }

        public TimeSpan QueryCacheDuration { get; set; }

        /// <summary>
        /// Sets how long the query result may be cached and returns this instance so it can be
        /// chained with other builder calls.
        /// </summary>
        public AssetQueryParameters CacheFor(TimeSpan ts)
        {
            this.QueryCacheDuration = ts;
            return this;
        }

        /// <summary>
        /// Deletes one space directly before and one directly after each "=", so "Type = 4,5"
        /// becomes "Type=4,5 ". A trailing space is appended first because the regex in ParseQuery
        /// needs a space after the last value. It also keeps the cnt + 1 lookup inside the array,
        /// since "=" can then never be the last character.
        /// </summary>
        private string FormatQueryInput(string query)
        {
            query = query.EndsWith(' ') ? query : query + " ";

            var chars = query.Select(s => s.ToString()).ToArray();
            int cnt = 0;
            foreach (var c in chars)
            {
                if (chars[cnt].Equals("="))
                {
                    if (cnt > 0 && chars[cnt - 1].Equals(" "))
                    {
                        chars[cnt - 1] = "";
                    }
                    if (chars[cnt + 1].Equals(" "))
                    {
                        chars[cnt + 1] = "";
                    }
                }
                cnt++;
            }

            return string.Join("", chars);
        }

        public void ParseQuery(string Query)
        {
            Query = FormatQueryInput(Query);
            // The client comes from the service locator because this class is created directly
            // rather than injected.
            var client = ServiceLocator.Current.GetInstance<IBriveniaClient>();

            var matches = System.Text.RegularExpressions.Regex.Matches(Query, @"([^ ][a-zA-Z0-9 ]+)\=([a-zA-Z,0-9 ]+)( )");

            if (matches.Count > 0)
            {
                foreach (System.Text.RegularExpressions.Match match in matches)
                {
                    var filterKey = match.Groups[1].Value;
                    var val = match.Groups[2].Value;
                    Query = Query.Replace(match.Value, "");
                    // Only these lowercased values are used for asset type lookups; val keeps its
                    // original case for crop, sort and optional filters.
                    var values = val.Split(',').Select(s => s.ToLower()).ToList();

                    if (filterKey.ToLower() == "crop")
                    {
                        // Picks the first configured crop whose name contains the given text,
                        // ignoring case; with no match CropName stays unchanged.
                        var crop = client.Configuration.Crops.FirstOrDefault(c => c.CropName.ToLower().Contains(val.ToLower()));
                        if (crop != null)
                        {
                            CropName = crop.CropName;
                        }
                    }
                    else
                    if (filterKey.ToLower() == "type")
                    {
                        if (AssetTypes == null)
                        {
                            AssetTypes = new List<int>();
                        }
                        // A numeric value is taken as an asset type id. Any other value is matched
                        // against the remote asset type names, where the first containing match
                        // wins and an unmatched name adds nothing.
                        foreach (var value in values)
                        {
                            if (int.TryParse(value, out var intValue))
                            {
                                AssetTypes.Add(intValue);
                            }
                            else
                            {
                                var atd = client.Configuration.RemoteConfig.AssetTypes.Where(at => at.Name.ToLower().Contains(value)).FirstOrDefault();
                                if (atd != null)
                                {
                                    AssetTypes.Add((int)atd.Id);
                                }
                            }
                        }
                    }
                    else
                    if (filterKey.ToLower() == "sort")
                    {
                        var sortKey = client.Configuration.SortFields.Where(at => at.Key.ToLower().Contains(val.ToLower())).FirstOrDefault();
                        Sort = sortKey.Key;
                    }
                    else
                    {
                        if (this.OptionalFilters == null) { this.OptionalFilters = new Dictionary<string, string>(); }
                        // Unknown keys keep their original casing, and a repeated key overwrites
                        // the earlier value.
                        this.OptionalFilters[filterKey] = val;
                    }
                }

                // Query now holds only the text outside the matched pairs. It becomes the free
                // text unless only spaces remain, so "type=4" leaves FreeText unset.
                if (!string.IsNullOrWhiteSpace(Query))
                {
                    this.FreeText = Query;
                }
            }
            else
            {
                // With no pair at all, the whole normalised string, including the appended
                // trailing space, is used as the free text.
                this.FreeText = Query;
            }
        }

        /// <summary>
        /// Chaining to this() applies the default Page and Limit before the query is parsed.
        /// </summary>
        public AssetQueryParameters(string Query) : this()
        {
            ParseQuery(Query);

        }

        /// <summary>
        /// Lists and filters are sorted so their order does not matter, and fields are separated by
        /// "|". Example: AssetTypes [5,4], the default Limit 500 and Page 1, languageId 9 and
        /// nothing else set give "|4,5,|||||500|1|9".
        /// </summary>
        public string GetCacheKey(int languageId)
        {
            //needs to include current language
            // needs to account for seperate lists eg types=4,5 and types=5,4

            string rt = "";

            var Folders = this.FoldersToSearch;
            if (Folders != null)
            {
                Folders.OrderBy(cr => cr.ID).ToList().ForEach(cr => { rt += cr.ID.ToString() + ","; });
            }

            rt += "|";

            var At = this.AssetTypes;
            if (At != null)
            {
                At.OrderBy(cr => cr).ToList().ForEach(at => { rt += at.ToString() + ","; });
            }
            rt += "|";
            rt += this.CropName;
            rt += "|";
            rt += this.Sort;
            rt += "|";
            rt += this.FreeText;
            rt += "|";

            var of = this.OptionalFilters;
            if (of != null)
            {
                of.OrderBy(kvp => kvp.Key).ToList().ForEach(kvp => { rt += kvp.Key + "=" + kvp.Value + ","; });
            }

            rt += "|";
            rt += this.Limit.ToString();
            rt += "|";
            rt += this.Page.ToString();
            rt += "|" + languageId.ToString();
            return rt;
        }

        /// <summary>
        /// The defaults are the first page with up to 500 results.
        /// </summary>
        public AssetQueryParameters()
        {
            this.Page = 1;
            this.Limit = 500;
        }
    }
}
