/*
 * The base Dynamic Data Store record for the types here, giving each one an Identity key and a
 * last-updated time.
 */
using System;
using EPiServer.Data;
using EPiServer.Data.Dynamic;

namespace Brivenia.Optimizely.Models.Internal
{
    public class DdsData : IDynamicData
    {
        public DateTime LastUpdated { get; set; }

        public Identity Id { get; set; }
    }
}
