/*
 * Get is 0, so it is the value a default instance holds.
 */
namespace Brivenia.Optimizely.Constants.Enums
{
    public enum WebRequestMethod
    {
        Get,
        Post,
        Delete
    }
}
