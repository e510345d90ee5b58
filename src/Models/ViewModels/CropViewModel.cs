/*
 * Supplies a crop view with the current image, its asset content and crop definitions.
 */
using EPiServer.Core;
using Brivenia.Optimizely.Models.Media;
using System.Collections.Generic;


namespace Brivenia.Optimizely.Models.ViewModels;

public class CropViewModel
    {
        public ImageData CurrentImage { get; set; }
        public IBriveniaContent CurrentDigiContent { get; set; }
        public List<Crop> Crops { get; set; }
    }
