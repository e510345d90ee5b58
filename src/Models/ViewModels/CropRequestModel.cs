/*
 * Sends a content reference, an override flag and the crops to apply.
 */
using System.Collections.Generic;

namespace Brivenia.Optimizely.Models.ViewModels;

public class CropRequestModel
{
    public string Reference { get; set; }
    public bool IsOverrideOriginal { get; set; }
    public List<Crop> Crops { get; set; }
}
