/*
 * A marker for video assets that adds no members to IBriveniaContent.
 */
namespace Brivenia.Optimizely.Models.Media
{
    public interface IBriveniaVideo : IBriveniaContent
    {
    }
}
