using EPiServer.PlugIn;

namespace Brivenia.Optimizely
{
    /// <summary>
    /// Holds a page number for one source folder, identified by id.
    /// </summary>
    public class PaginationRule
    {
        /// <summary>
        /// Id of the source folder
        /// </summary>
        public int SourceFolderId { get; set;}

        /// <summary>
        /// Pagenumber for this configuration
        /// </summary>
        public int PageNumber { get; set; }
    }
}
