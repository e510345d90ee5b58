namespace Brivenia.Optimizely.Models;

public class BriveniaSystemVersion
{
    public bool Success { get; set; }
    public object Errors { get; set; }
    public Information Result { get; set; }

    public class Information
    {
        public string Copyright { get; set; }
        public string Product { get; set; }
        public string Version { get; set; }
    }
}
