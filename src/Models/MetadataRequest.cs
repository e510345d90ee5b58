/*
 * Shapes a metadata exchange. The request lists item ids, field ids or GUIDs and language ids. The
 * response returns groups, values and definitions.
 */
using System.Collections.Generic;

namespace Brivenia.Optimizely.Models;

public class MetadataRequest
    {
        /// <summary>
        /// The request lists start empty, so callers can Add without creating them.
        /// </summary>
        public List<string> ItemIds = new List<string>();
        public List<string> fieldItemIds = new List<string>();
        public List<string> fieldItemGuids = new List<string>();
        public List<int> languages = new List<int>();
    }

    public 
        class MetadataResponse
        
        {
            /// <summary>
            /// The response lists stay null until assigned.
            /// </summary>
            public List<Group> metaGroups;
            public List<MetafieldValue> MetafieldValues;
            public List<MetafieldDef> MetafieldDefs;
        }

    public class Group
    {
        public string name { get; set; }
        public int groupId { get; set; }
        public int sortIndex { get; set; }
        public bool iterative { get; set; }
    }

    public class MetafieldValue
    {
        public string value { get; set; }
        public int type { get; set; }
        public int itemId { get; set; }
        public int labelId { get; set; }
    }

    /// <summary>
    /// Describes one metafield's type, label, group, ordering, visibility rule, required flag and
    /// translation and audit flags.
    /// </summary>
    public class MetafieldDef
    {
        public int type { get; set; }
        public int metafieldId { get; set; }
        public int labelId { get; set; }
        public int languageId { get; set; }
        public int sortIndex { get; set; }
        public int visibilityMetaFieldId { get; set; }
        public string label { get; set; }
        public int groupId { get; set; }
        public string visibilityRegex { get; set; }
        public int itemId { get; set; }
        public bool required { get; set; }
        public int restrictToItemType { get; set; }
        public string guid { get; set; }
        public bool autoTranslated { get; set; }
        public bool autoTranslatedOverwriteExisting { get; set; }
        public bool aiTranslate { get; set; }
        public bool audited { get; set; }
    }
