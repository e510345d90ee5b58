// Stand-in for Optimizely CMS 12 (EPiServer.Notification): the notifier, keeping every notification it is sent.
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace EPiServer.Notification
{
    public interface INotificationUser
    {
        string UserName { get; }
    }

    public class NotificationUser : INotificationUser
    {
        public NotificationUser(string userName) { UserName = userName; }
        public string UserName { get; }
    }

    public class NotificationMessage
    {
        public string ChannelName { get; set; }
        public string TypeName { get; set; }
        public INotificationUser Sender { get; set; }
        public IEnumerable<INotificationUser> Recipients { get; set; } = Enumerable.Empty<INotificationUser>();
        public string Subject { get; set; }
        public string Content { get; set; }
    }

    public interface INotifier
    {
        Task PostNotificationAsync(NotificationMessage notification);
    }

    public class DefaultNotifier : INotifier
    {
        private readonly List<NotificationMessage> _messages = new List<NotificationMessage>();

        public Task PostNotificationAsync(NotificationMessage notification)
        {
            // This stub only records the message in memory, whereas Optimizely's notifier also
            // stores it and passes it to the channel's providers for delivery.
            lock (_messages) _messages.Add(notification);
            return Task.CompletedTask;
        }

        /// <summary>The notifications sent so far, oldest first.</summary>
        public IList<NotificationMessage> Messages { get { lock (_messages) return _messages.ToList(); } }
    }
}
