/*
 * Renders a preview for any asset that is neither an image nor a video, so together with the image
 * and video renderers every non-null asset matches exactly one. Thumbnail and preview both build
 * an img tag through RenderMainView and differ only in which link helper supplies the src, while
 * the asset name becomes the alt text. It holds no state and is registered as a singleton.
 */
using Brivenia.Optimizely.Constants;
using Brivenia.Optimizely.Extensions;
using Brivenia.Optimizely.Helpers;
using Brivenia.Optimizely.Models.Media;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Brivenia.Optimizely.Factories
{
	[ServiceConfiguration(typeof(IAssetPreviewRenderer), Lifecycle = ServiceInstanceScope.Singleton)]
	public class DocumentRenderer : IAssetPreviewRenderer
	{
		/// <inheritdoc />
		public bool IsSatisfied(IBriveniaContent briveniaContent)
		{
			// A null asset is rejected here, as in the image and video renderers.
			return briveniaContent != null && briveniaContent.AssetType != GlobalConstants.AssetTypes.Image && briveniaContent.AssetType != GlobalConstants.AssetTypes.Video;
		}

		/// <inheritdoc />
		public string RenderThumbnail(IBriveniaContent briveniaContent)
		{
			return this.RenderMainView(briveniaContent, BriveniaUrlHelper.GetThumbnailLink(briveniaContent));
		}

		/// <inheritdoc />
		public string RenderPreview(IBriveniaContent briveniaContent)
		{
			return this.RenderMainView(briveniaContent, BriveniaUrlHelper.GetPreviewLink(briveniaContent));
		}

		/// <inheritdoc />
		public string RenderMainView(IBriveniaContent briveniaContent, string url)
		{
			var tag = new TagBuilder("img");
			tag.MergeAttribute("src", url);
			tag.MergeAttribute("alt", briveniaContent.Name);
			return tag.ToHtmlString();
		}
	}
}
