/*
 * Extends a DAM asset with image data, including a crop name and a reference to its parent image.
 */
using System;
using EPiServer.Core;

namespace Brivenia.Optimizely.Models.Media
{
    public interface IBriveniaImage : IBriveniaContent
    {
        string CropName { get; set; }

        ContentReference ParentImage { get; set; }

        int ImageWidth { get; set; }

        int ImageHeight { get; set; }

        DateTime LastPublished { get; set; }
    }
}
