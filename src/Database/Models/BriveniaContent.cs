/*
 * Typed form of one stored content row, whose Data is a T that the repository converts to and from
 * JSON.
 */
using System;

namespace Brivenia.Optimizely.Database.Models
{
    public class BriveniaContent<T>
    {
        public int ItemId { get; set; }
        public int BaseId { get; set; }
        public int ItemTypeId { get; set; }
        public int ParentId { get; set; }
        public DateTime LastPublished { get; set; }
        public int LanguageId { get; set; }
        public T Data { get; set; }
    }
}
