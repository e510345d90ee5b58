/*
 * Registers UI descriptors for the integration's image, video and document types; images and
 * videos keep the default descriptor settings.
 */
using Brivenia.Optimizely.Models.Media;
using EPiServer.Shell;

namespace Brivenia.Optimizely.UI
{
    [UIDescriptorRegistration]
    public class ImageUIDescriptor : UIDescriptor<IBriveniaImage>
    {

    }

    [UIDescriptorRegistration]
    public class VideoUIDescriptor : UIDescriptor<IBriveniaVideo>
    {

    }

    [UIDescriptorRegistration]
    public class DocumentUIDescriptor : UIDescriptor<IBriveniaDocument>
    {
        public DocumentUIDescriptor()
        {
            // Documents open in on-page edit by default, and no views are disabled for them.
            DefaultView = "onpageedit";
            DisabledViews = new string[] { };
        }
    }
}
