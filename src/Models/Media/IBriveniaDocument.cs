/*
 * A marker for document assets that adds no members to IBriveniaContent.
 */
namespace Brivenia.Optimizely.Models.Media
{
    public interface IBriveniaDocument : IBriveniaContent
    {
    }
}
