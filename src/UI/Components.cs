/*
 * Registers a panel in the CMS and Commerce asset panes that loads the client widget named in the
 * base call. Its "repositoryKey" setting holds the same value as the Key of
 * BriveniaContentRepositoryDescriptor.
 */
using Brivenia.Optimizely.Extensions;
using EPiServer.Framework.Localization;
using EPiServer.Shell;
using EPiServer.Shell.ViewComposition;

namespace Brivenia.Optimizely.UI
{
    [Component]
    public class BriveniaContentComponent : ComponentDefinitionBase
    {
        public BriveniaContentComponent() : base("brivenia/integration/DigiViewer")
        {
            Categories = new[] { "cms", "content", "commerce" };
            Title = "Brivenia";
            Description = "Brivenia Navigation Widget";
            SortOrder = 1000;
            PlugInAreas = new[] { "/episerver/cms/assets/defaultgroup", "/episerver/commerce/assets/defaultgroup" };
            Settings.Add(new Setting("repositoryKey", "brivenia"));
        }
    }
}
