using System;
using Brivenia.Optimizely.Helpers;
using Brivenia.Optimizely.Helpers.Internal;
using Brivenia.Optimizely.Models;
using EPiServer.Framework.Blobs;
using EPiServer.Logging;
using EPiServer.ServiceLocation;

namespace Brivenia.Optimizely.BlobHandling
{
    /// <summary>
    /// The blob provider "brivenia": its blobs are the DAM's files, read through BriveniaBlob.
    /// </summary>
    public class BriveniaBlobProvider : BlobProvider
    {
        public const string ProviderName = "brivenia";

        /// <summary>
        /// Builds the blob id epi.fx.blob://brivenia/{asset guid}/{type}-{format}-{download}{ext} of a DAM file url (read back by BriveniaUrlHelper.ExtractAssetInfo).
        /// </summary>
        /// <param name="url">The DAM url of the file</param>
        /// <param name="addToCache">Handed on to ExtractAssetInfo</param>
        /// <param name="download">Whether the blob is the download of the file</param>
        public static Uri GenerateBlobId(string url, bool addToCache, bool download)
        {
            AssetInfo info = BriveniaUrlHelper.ExtractAssetInfo(new Uri(url), addToCache);
            Guid assetGuid = ConversionHelper.GuidFromId(info.AssetId.ToInt());

            return new Uri($"{Blob.UriScheme}://{ProviderName}/{assetGuid}/{info.AssetType}-{info.MediaFormat}-{(download ? 1 : 0)}{info.Ext}");
        }

        public override Blob GetBlob(Uri id)
        {
            return new BriveniaBlob(id);
        }

        /// <summary>
        /// Deletes the stored copy of a DAM file (kept by BriveniaBlob in the default blob provider).
        /// </summary>
        public override void Delete(Uri id)
        {
            try
            {
                AssetInfo info = BriveniaUrlHelper.ExtractAssetInfo(id);
                ServiceLocator.Current.GetInstance<IBlobFactory>().Delete(BlobHelper.GenerateEpiBlobUriWithUniqueAssetIdentifier(info.AssetId, info.MediaFormat, info.Ext, info.AssetType));
            }
            catch (Exception ex)
            {
                LogManager.GetLogger(GetType()).Error($"BriveniaBlobProvider::Delete: Unable to delete blob {id}, Error: {ex.Message}");
            }
        }
    }
}
