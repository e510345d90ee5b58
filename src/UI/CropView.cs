/*
 * Adds a "cropView" editing view for IBriveniaImage items, which loads the crop page from the
 * module's protected root path inside an iframe. The description is translated once, when the view
 * is constructed, and the view is kept visible in the view menu.
 */
using Brivenia.Optimizely.Extensions;
using Brivenia.Optimizely.Models.Media;
using EPiServer.Framework.Localization;
using EPiServer.Framework.Modules;
using EPiServer.ServiceLocation;
using EPiServer.Shell;

namespace Brivenia.Optimizely.UI
{
    [ServiceConfiguration(typeof(ViewConfiguration))]
    public class CropView : ViewConfiguration<IBriveniaImage>
    {
        public CropView(IModuleResourceResolver resolver)
        {
            Key = "cropView";
            LanguagePath = "/brivenia/cropview/selectview";
            Description = LocalizationService.Current.UITranslate("/brivenia/cropview/selectview/description");
            ControllerType = "epi-cms/widget/IFrameController";
            IconClass = "epi-iconGuides";
            ViewType = resolver.ProtectedRootPath + "Brivenia/BriveniaViewer/Crop";
            HideFromViewMenu = false;
        }
    }

}
