/*
 * Maps a tag to a format with an integer priority.
 */
namespace Brivenia.Optimizely.Models;

public class TagMapping
{
    public string Tag { get; set; }

    public string Format { get; set; }

    public int Priority { get; set; }
}
