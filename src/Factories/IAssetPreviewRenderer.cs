using Brivenia.Optimizely.Models.Media;

namespace Brivenia.Optimizely.Factories
{
	/// <summary>
	/// Renders the preview markup of the assets it is satisfied with.
	/// </summary>
	public interface IAssetPreviewRenderer
	{
		/// <summary>
		/// The first registered renderer that returns true for an asset is the one that renders it.
		/// </summary>
		bool IsSatisfied(IBriveniaContent briveniaContent);

		string RenderThumbnail(IBriveniaContent briveniaContent);

		string RenderPreview(IBriveniaContent briveniaContent);
	}
}
