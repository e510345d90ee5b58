/*
 * Entity mapped to the BriveniaContentItems table, with Id as the identity key and Data holding T
 * as JSON text.
 */
using System;

namespace Brivenia.Optimizely.Database.Models.Internal
{
    public class BriveniaContentItem
    {
        public int Id { get; set; }
        public int ItemId { get; set; }
        public int BaseId { get; set; }
        public int ItemTypeId { get; set; }
        public DateTime LastPublished { get; set; }
        public int LanguageId { get; set; }
        public string Data { get; set; }
    }
}
