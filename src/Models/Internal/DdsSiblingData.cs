/*
 * A Dynamic Data Store record that holds a JSON string under an indexed integer AssetId.
 */
using EPiServer.Data;
using EPiServer.Data.Dynamic;

namespace Brivenia.Optimizely.Models.Internal
{
    public class DdsSiblingData : DdsData
    {
        [EPiServerDataIndex]
        public int AssetId { get; set; }
        public string JsonContent { get; set; }
    }
}
