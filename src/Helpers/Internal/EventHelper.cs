/*
 * Connects Brivenia cache and storage cleanup to Optimizely's event registry. Initialize
 * subscribes two handlers and Uninitialize removes the same two. A content change event for a
 * positive "DIGI" reference removes that asset through the client. A webhook delete notification
 * removes the cached content and, depending on its raiser id and configuration, deletes the blobs
 * and the database entry. Events are raised with RaiseAsync without awaiting.
 */
using System.Linq;
using Brivenia.Optimizely.Constants;
using EPiServer.Framework.Blobs;
using EPiServer.Framework.Cache;
using EPiServer.Framework.Initialization;
using EPiServer.Logging;
using EPiServer.ServiceLocation;
using EPiServer.DataAbstraction;
using EPiServer.Core;
using EPiServer.Events.Clients;
using EPiServer.Events;

namespace Brivenia.Optimizely.Helpers.Internal
{
    public static class EventHelper
    {
        /// <summary>
        /// The registry is resolved once, when the class is first used, so the service container
        /// must be ready before then.
        /// </summary>
        private static IEventRegistry _eventRegistry = ServiceLocator.Current.GetInstance<IEventRegistry>();

        public static void Initialize(InitializationEngine context)
        {
            _eventRegistry.Get(GlobalConstants.ContentEventRegistry.UpdateContentChangesEventId).Raised += BriveniaContentEvent_Raised;
            _eventRegistry.Get(GlobalConstants.ContentEventRegistry.BriveniaAssetChangeEventId).Raised += BriveniaWebhookEvent_Raised;
        }
        public static void Uninitialize(InitializationEngine context)
        {
            _eventRegistry.Get(GlobalConstants.ContentEventRegistry.UpdateContentChangesEventId).Raised -= BriveniaContentEvent_Raised;
            _eventRegistry.Get(GlobalConstants.ContentEventRegistry.BriveniaAssetChangeEventId).Raised -= BriveniaWebhookEvent_Raised;
        }
        static void BriveniaContentEvent_Raised(object? sender, EPiServer.Events.EventNotificationEventArgs e)
        {
            ContentReference contentReference = e.Param as ContentReference;
            // Only assets are refreshed: "DIGI" references with a positive ID. Folders have
            // negative IDs and are ignored.
            if (contentReference.ProviderName == "DIGI" && contentReference.ID > 0)
            {
                //The content has been changed and requires a refresh
                var client = ServiceLocator.Current.GetInstance<IBriveniaClient>();
                client.RemoveAsset(contentReference, true);
            }
        }
        private static void RaiseUpdateContentChangesEvent(ContentReference messageContent)
        {
            // Publishes the reference on the event that BriveniaContentEvent_Raised handles.
            _eventRegistry.Get(GlobalConstants.ContentEventRegistry.UpdateContentChangesEventId)
                .RaiseAsync(GlobalConstants.ContentEventRegistry.RaiserId, messageContent);
        }
        public static void RaiseBriveniaWebhookEvent(Models.Internal.BriveniaWebhook.UpdateNotification messageContent)
        {
            // This raiser id marks events that come from this helper, which the handler checks.
            _eventRegistry.Get(GlobalConstants.ContentEventRegistry.BriveniaAssetChangeEventId)
                .RaiseAsync(GlobalConstants.ContentEventRegistry.BriveniaAssetChangeRaiserId, messageContent);
        }


        static void BriveniaWebhookEvent_Raised(object? sender, EPiServer.Events.EventNotificationEventArgs e)
        {
            var messageContent = e.Param as Models.Internal.BriveniaWebhook.UpdateNotification;
            if(messageContent == null)
                return;

            var client = ServiceLocator.Current.GetInstance<IBriveniaClient>();
            // Change types other than Delete are ignored.
            if (messageContent.ChangeType == Models.Internal.BriveniaWebhook.ChangeType.Delete)
            {
                // Blobs and database entries are deleted only for events raised with another
                // raiser id, and only when DeleteBlob is configured.
                if (e.RaiserId != GlobalConstants.ContentEventRegistry.BriveniaAssetChangeRaiserId)
                {
                    //Asset was deleted from Brivenia - Could be delete and restored in Episerver as well
                    if (client.Configuration.BriveniaWebhook.DeleteBlob)
                    {
                        client.DeleteBlobs(messageContent.Data.BaseId);
                        client.DeleteDatabaseEntry(messageContent.Data.BaseId);
                    }
                }

                // BaseId is mapped to a "DIGI" content reference. The cached content is removed
                // even when no deletion ran.
                var assetReference = ConversionHelper.GetReferenceFromAssetId(messageContent.Data.BaseId);

                client.RemoveCachedContent(assetReference, true);
            }

        }
    }
}
