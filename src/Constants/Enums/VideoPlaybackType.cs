/*
 * Dam is 0, so it is the playback type when none is configured.
 */
namespace Brivenia.Optimizely.Constants.Enums
{
    public enum VideoPlaybackType
    {
        Dam,
        Cdn
    }
}
