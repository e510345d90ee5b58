/*
 * Posts editor notifications through the CMS notifier to the user groups listed in the DAM's
 * remote configuration, and logs any failure instead of throwing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Logging;
using EPiServer.Notification;
using EPiServer.ServiceLocation;

namespace Brivenia.Optimizely
{
    public partial class BriveniaClient
    {
        /// <summary>
        /// Used whenever the caller passes a null or empty channelName.
        /// </summary>
        private const string NotificationChannelName = "epi.brivenia";

        /// <summary>
        /// Sends a notification to the editor groups configured in the DAM (EpiServerUserGroups).
        /// </summary>
        /// <param name="type">The notification type</param>
        /// <param name="subject">The subject</param>
        /// <param name="content">The content</param>
        /// <param name="channelName">The channel, the connector's own when empty</param>
        public void NotifyEditor(string type, string subject, string content = "", string channelName = "")
        {
            try
            {
                // A missing RemoteConfig or group list gives an empty recipient list instead of a
                // null reference, and each group name becomes one NotificationUser.
                var recipients = (_clientConfiguration.RemoteConfig?.EpiServerUserGroups ?? new List<string>())
                    .Select(group => new NotificationUser(group)).ToList();

                // Blocks on the notifier's task so NotifyEditor stays synchronous. The sender is
                // the client configuration's Name.
                ServiceLocator.Current.GetInstance<INotifier>().PostNotificationAsync(new NotificationMessage
                {
                    ChannelName = string.IsNullOrEmpty(channelName) ? NotificationChannelName : channelName,
                    TypeName = type,
                    Sender = new NotificationUser(Configuration.Name),
                    Recipients = recipients,
                    Subject = subject,
                    Content = content
                }).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                // Only logged, never rethrown, so callers cannot tell whether the message went
                // out.
                LogManager.GetLogger(GetType()).Error($"BriveniaClient::NotifyEditor: Unable to notify editors about '{subject}', Error: {ex.Message}");
            }
        }
    }
}
