/*
 * Wraps sort field entries, each with a label, ids for ascending and descending order, a field
 * name and further identifiers.
 */
using System.Collections.Generic;

namespace Brivenia.Optimizely.Models;

    public class SortFields
    {
        public List<SortField> sortfields { get; set; }
    }

    public class SortField
    {
        public string label { get; set; }
        public string ascendingId { get; set; }
        public string descendingId { get; set; }
        public string fieldName { get; set; }
        public string itemGuid { get; set; }
        public string labelConstantId { get; set; }
    }
