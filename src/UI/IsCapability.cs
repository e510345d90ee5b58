/*
 * Defines capability checks that the editing UI can query for each content item. ContentCapability
 * is the base test, which passes integration content from the "DIGI" provider. The image and edit
 * checks build on that test, while the element check stands alone and also accepts the entry
 * point.
 */
using Brivenia.Optimizely.Models.Media;
using EPiServer;
using EPiServer.Cms.Shell.UI.Rest.Capabilities;
using EPiServer.Core;
using EPiServer.ServiceLocation;

namespace Brivenia.Optimizely.UI
{
    [ServiceConfiguration(typeof(IContentCapability))]
    public class IsImageCapability : ContentCapability
    {

        public override bool IsCapable(IContent content)
        {
            // The base check is also required, so only images from the "DIGI" provider qualify.
            return base.IsCapable(content) && content is IBriveniaImage;
        }

        public override string Key => "IsBriveniaImage";
    }

    [ServiceConfiguration(typeof(IContentCapability))]
    public class IsEditCapability : ContentCapability
    {
        public override bool IsCapable(IContent content)
        {
            if (!base.IsCapable(content))
            {
                return false;
            }

            // Content that passed the base check is IBriveniaContent, so the result is true unless
            // the item is flagged read-only.
            return !((content as IBriveniaContent)?.IsReadOnly ?? false);
        }

        public override string Key => "IsBriveniaEditable";
    }

    [ServiceConfiguration(typeof(IContentCapability))]
    public class IsBriveniaElementCapability : ContentCapability {
        public override bool IsCapable(IContent content)
        {
            // The base check is not used here: any "DIGI" item counts whatever its type, and so
            // does the entry point, matched with the work ID ignored.
            return content.ContentLink.ProviderName == "DIGI" ||
                   content.ContentLink.CompareToIgnoreWorkID(BriveniaContentProvider.GetEntryPoint());
        }

        public override string Key => "IsBriveniaElement";
    }

    public class ContentCapability : IContentCapability
    {


        public virtual string Key => "IsBriveniaContent";

        /// <summary>
        /// This is never set, so it stays 0 unless a subclass overrides it.
        /// </summary>
        public virtual int SortOrder { get; }

        public virtual bool IsCapable(IContent content)
        {
            return content is IBriveniaContent && content.ContentLink.ProviderName == "DIGI";
        }
    }
}
