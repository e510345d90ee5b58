/*
 * Describes one crop: a name, an aspect ratio, position and bound coordinates, the source image
 * size and a target asset id.
 */
using EPiServer.Core;
using EPiServer.Framework.Blobs;
using Brivenia.Optimizely.Constants;
using Brivenia.Optimizely.Helpers.Internal;


namespace Brivenia.Optimizely.Models;


public class Crop
{
    public Crop()
    {

        // Zero is also the int default, so this only makes it explicit.
        TargetAssetId = 0;
    }

    public string CropName { get; set; }

    public int RatioX { get; set; }
    public int RatioY { get; set; }

    public int X { get; set; }
    public int Y { get; set; }

    public int X1 { get; set; }
    public int X2 { get; set; }
    public int Y1 { get; set; }
    public int Y2 { get; set; }

    public int SourceWidth { get; set; }
    public int SourceHeight { get; set; }


    public int TargetAssetId { get; set; }
}
