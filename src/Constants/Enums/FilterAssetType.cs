/*
 * Gives names to the GlobalConstants.AssetTypes numbers, so casting a member to int yields its
 * constant and casting a constant back yields its name.
 */
namespace Brivenia.Optimizely.Constants.Enums
{
    public enum FilterAssetType
    {
        Video = GlobalConstants.AssetTypes.Video,
        Audio = GlobalConstants.AssetTypes.Audio,
        Image = GlobalConstants.AssetTypes.Image,
        PowerPoint = GlobalConstants.AssetTypes.PowerPoint,
        Html = GlobalConstants.AssetTypes.Html,
        Text = GlobalConstants.AssetTypes.Text,
        Word = GlobalConstants.AssetTypes.Word,
        Excel = GlobalConstants.AssetTypes.Excel,
        InDesign = GlobalConstants.AssetTypes.InDesign,
        Zip = GlobalConstants.AssetTypes.Zip,
        Meta = GlobalConstants.AssetTypes.Meta,
        PDF = GlobalConstants.AssetTypes.PDF,
        Archive = GlobalConstants.AssetTypes.Archive,
        Photoshop = GlobalConstants.AssetTypes.Photoshop,
        Illustrator = GlobalConstants.AssetTypes.Illustrator
    }
}
