/*
 * A stoppable scheduled job that deletes the stored blobs of each asset id the Brivenia client
 * returns and leaves cached content and database rows alone. Stop only sets a flag that is checked
 * before each asset, so a stopped run ends after the asset in progress and reports that the stop
 * was called.
 */
using Brivenia.Optimizely.Helpers.Internal;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using EPiServer.ServiceLocation;

namespace Brivenia.Optimizely.Jobs
{
    [ScheduledPlugIn(DisplayName = "Brivenia Reset Blobs Job", SortIndex = 2001)]
    public class ResetBlobsJob : ScheduledJobBase
    {
        private bool _stopSignaled;

        public Injected<IScheduledJobLogRepository> ScheduledJobLogRepository { get; set; }

        public ResetBlobsJob()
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

            OnStatusChanged($"Deleting {assetIds.Count} asset ...");

            foreach (var digiAsset in assetIds)
            {
                // A stop ends the loop before the next asset, so the blobs of assets not yet
                // reached are kept.
                if (_stopSignaled) break;
                digiSdk.DeleteBlobs(digiAsset.AssetId);
            }

            return _stopSignaled ? "Stop of job was called" : "Successfully cleaned Brivenia blobs.";
        }
    }
}
