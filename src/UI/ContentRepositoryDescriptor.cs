/*
 * Describes the Brivenia content repository to the editing interface. It gives the repository's
 * key and name and the single root it starts from. It also lists which content types the
 * repository holds, can link to, shows in navigation and can create.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Brivenia.Optimizely.Models.Media;
using EPiServer.Cms.Shell.UI.Rest.ContentQuery;
using EPiServer.Core;
using EPiServer.Framework.Localization;
using EPiServer.ServiceLocation;
using EPiServer.Shell;

namespace Brivenia.Optimizely.UI
{
    [ServiceConfiguration(typeof (IContentRepositoryDescriptor))]
    public class BriveniaContentRepositoryDescriptor : ContentRepositoryDescriptorBase
    {
        protected Injected<IBriveniaClient> Client { get; set; }

        /// <summary>
        /// This value must stay equal to the "repositoryKey" setting of BriveniaContentComponent.
        /// </summary>
        public override string Key { get { return "brivenia"; } }

        public override string Name
        {
            get
            {
                return "Brivenia";
            }
        }

        /// <summary>
        /// The tree starts at the provider's entry point and nowhere else.
        /// </summary>
        public override IEnumerable<ContentReference> Roots { get { return new[] { BriveniaContentProvider.GetEntryPoint() }; } }

        public override IEnumerable<Type> ContainedTypes
        {
            // Folders and any media may appear inside the repository.
            get { return new[] { typeof(ContentFolder), typeof(IContentMedia) }; }
        }

        public override IEnumerable<Type> LinkableTypes
        {
            // Only the integration's images, videos and documents can be linked from here.
            get { return new[] { typeof(IBriveniaImage), typeof(IBriveniaVideo), typeof(IBriveniaDocument) }; }
        }

        public override IEnumerable<Type> MainNavigationTypes
        {
            get { return new[] { typeof(ContentFolder) }; }
        }

        public override IEnumerable<Type> CreatableTypes
        {
            // This is empty, so editors are offered no content types to create here.
            get { return Enumerable.Empty<Type>(); }
        }

        public bool ChangeContextOnItemSelection
        {
            get { return true; }
        }

        public override string SearchArea
        {
            get { return "CMS/Files"; }
        }
    }
}
