// Stand-in for Optimizely CMS 12 (EPiServer.Events, EPiServer.Events.Clients): the event registry, raising events in this process.
using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace EPiServer.Events
{
    /// <summary>Marks a type sent as event parameter (remote events; here only raised locally).</summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Struct | AttributeTargets.Enum)]
    public class EventsServiceKnownTypeAttribute : Attribute { }

    public class EventNotificationEventArgs : EventArgs
    {
        public EventNotificationEventArgs(Guid raiserId, object param) { RaiserId = raiserId; Param = param; }
        public Guid RaiserId { get; }
        public object Param { get; }
    }
}

namespace EPiServer.Events.Clients
{
    public class Event
    {
        public event EventHandler<EventNotificationEventArgs> Raised;

        /// <summary>One process: the handlers run before the task completes.</summary>
        public Task RaiseAsync(Guid raiserId, object param)
        {
            // The event is raised only in this process; the CMS also sends it to other servers
            // through its event provider.
            Raised?.Invoke(this, new EventNotificationEventArgs(raiserId, param));
            return Task.CompletedTask;
        }
    }

    public interface IEventRegistry
    {
        Event Get(Guid eventId);
    }
}

namespace EPiServer.Events.Clients.Internal
{
    using EPiServer.Events.Clients;

    public class EventRegistry : IEventRegistry
    {
        private readonly ConcurrentDictionary<Guid, Event> _events = new ConcurrentDictionary<Guid, Event>();
        public Event Get(Guid eventId) => _events.GetOrAdd(eventId, _ => new Event());
    }
}
