/*
 * Renders video assets as an HTML5 video element with controls. Preview and thumbnail give
 * identical markup: both use the asset view link as an mp4 source, with the preview link as the
 * poster image shown before playback. IsSatisfied accepts only the Video asset type, and the
 * stateless class is registered as a singleton.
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
	public class VideoRenderer : IAssetPreviewRenderer
	{
		/// <inheritdoc />
		public bool IsSatisfied(IBriveniaContent briveniaContent)
		{
			return briveniaContent != null && briveniaContent.AssetType == GlobalConstants.AssetTypes.Video;
		}

		/// <inheritdoc />
		public string RenderPreview(IBriveniaContent briveniaContent)
		{
			return this.RenderVideoPlayer(briveniaContent, BriveniaUrlHelper.GetAssetViewLink(briveniaContent));
		}

		/// <inheritdoc />
		public string RenderThumbnail(IBriveniaContent briveniaContent)
		{
			return this.RenderVideoPlayer(briveniaContent, BriveniaUrlHelper.GetAssetViewLink(briveniaContent));
		}

		private string RenderVideoPlayer(IBriveniaContent briveniaContent, string url)
		{
			var tag = new TagBuilder("video");
			// The controls attribute is boolean in HTML, so an empty value is enough to make the
			// browser show playback controls.
			tag.MergeAttribute("controls", "");
			tag.MergeAttribute("poster", BriveniaUrlHelper.GetPreviewLink(briveniaContent));

			var source = new TagBuilder("source");
			source.MergeAttribute("src", url);
			source.MergeAttribute("type", "video/mp4");

			tag.InnerHtml.AppendHtml(source.ToHtmlString());
			return tag.ToHtmlString();
		}
	}
}
