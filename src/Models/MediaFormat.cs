/*
 * Describes a named media format with its size, type name, GUID and the asset type ids it applies
 * to.
 */
using System.Collections.Generic;

namespace Brivenia.Optimizely.Models
{
public class MediaFormat
{
    public int ItemId { get; set; }
    public int MediaFormatId { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public string Name { get; set; }
    public string FormatTypeName { get; set; }
    public System.Guid guid { get; set; }
    public List<int> AssetTypeIds { get; set; }
}
}
