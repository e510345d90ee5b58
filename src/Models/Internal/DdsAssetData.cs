/*
 * A Dynamic Data Store record that pairs a Brivenia id with an Optimizely Uri and keeps the
 * asset's JSON and type number.
 */
using System;
using EPiServer.Data;
using EPiServer.Data.Dynamic;

namespace Brivenia.Optimizely.Models.Internal
{
    public class DdsAssetData : DdsData
    {
        /// <summary>
        /// Indexed so that records can be looked up by this id.
        /// </summary>
        [EPiServerDataIndex]
        public string BriveniaId { get; set; }

        public Uri EpiId { get; set; }
        
        public string JsonContent { get; set; }

        public int AssetType { get; set; }
    }
}
