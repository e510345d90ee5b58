/*
 * A Dynamic Data Store record that holds a JSON string under an indexed Guid BriveniaId.
 */
using System;
using EPiServer.Data;
using EPiServer.Data.Dynamic;

namespace Brivenia.Optimizely.Models.Internal
{
    public class DdsJsonData : DdsData
    {
        [EPiServerDataIndex]
        public Guid BriveniaId { get; set; }

        public string JsonContent { get; set; }
    }
}
