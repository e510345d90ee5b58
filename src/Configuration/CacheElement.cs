/*
 * Plain holder for cache and fallback-image settings; all five values are kept as unparsed
 * strings, with no defaults or validation.
 */
namespace Brivenia.Optimizely.Configuration
{
    public class CacheElement
    {
        public string FolderName { get; set; }
        public string TimeOut { get; set; }
        public string ImageCDNCacheControl { get; set; }
        public string CDNCacheControl { get; set; }
        public string MissingImage { get; set; }
    }
}
