/*
 * A stoppable scheduled job that clears every kind of locally held Brivenia data. It gets the
 * asset ids from the client resolved through the service locator. For each asset it deletes the
 * blobs and removes the cached content, and it then truncates the database. Stop only raises a
 * flag, so work ends between assets, and a stopped run skips the truncation.
 */
using Brivenia.Optimizely.Helpers.Internal;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;

namespace Brivenia.Optimizely.Jobs
{
    [ScheduledPlugIn(DisplayName = "Brivenia Reset All Job", SortIndex = 2000)]
    public class ResetAllJob : ScheduledJobBase
    {
        /// <summary>
        /// Set by Stop and read by Execute between assets.
        /// </summary>
        private bool _stopSignaled;

        public Injected<IScheduledJobLogRepository> ScheduledJobLogRepository { get; set; }

        public ResetAllJob()
        {
            IsStoppable = true;
        }

        public override void Stop()
        {
            _stopSignaled = true;
        }

        public override string Execute()
        {
            OnStatusChanged($"Starting execution of {GetType()}");

            var digiSdk = ServiceLocator.Current.GetInstance<IBriveniaClient>();

            var assetIds = digiSdk.GetAllAssetIds();

            OnStatusChanged($"Resetting {assetIds.Count} asset ...");

            foreach (var digiAsset in assetIds)
            {
                // The flag is checked before each asset, so an asset already begun still gets both
                // its blob deletion and its cache removal.
                if (_stopSignaled) break;
                digiSdk.DeleteBlobs(digiAsset.AssetId);
                digiSdk.RemoveCachedContent(ConversionHelper.GetReferenceFromAssetId(digiAsset.AssetId), true);
            }

            // Clean database
            if (!_stopSignaled) digiSdk.TruncateDatabase();

            // The returned text becomes the job's final status message and tells a stopped run
            // apart from a complete one.
            return _stopSignaled ? "Stop of job was called" : "Successfully reset all Brivenia content (blobs, cache and database entries)";
        }
    }
}
