// The example site's page type: a page that references an image (a DAM asset or host media).
using EPiServer.Core;
using EPiServer.DataAnnotations;

namespace Site.Models
{
    [ContentType(DisplayName = "Standard page", GUID = "5b4c9e2a-7d1f-4e3b-8a6c-2f9d0e1b3c4d")]
    public class StandardPage : PageData
    {
        public virtual ContentReference Image { get; set; }
    }
}
