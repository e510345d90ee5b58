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
        public EventNotificationEventArgs(Guid raiserId, Guid eventId, object param) { RaiserId = raiserId; EventId = eventId; Param = param; }
        public Guid RaiserId { get; }
        public Guid EventId { get; }
        public object Param { get; }
    }
}

namespace EPiServer.Events.Clients
{
    public class Event
    {
        public Event(Guid id) { Id = id; }
        public Guid Id { get; }
        public event EventHandler<EventNotificationEventArgs> Raised;

        public void Raise(Guid raiserId, object param) => Raised?.Invoke(this, new EventNotificationEventArgs(raiserId, Id, param));

        /// <summary>One process: the handlers run before the task completes.</summary>
        public Task RaiseAsync(Guid raiserId, object param)
        {
            Raise(raiserId, param);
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
        public Event Get(Guid eventId) => _events.GetOrAdd(eventId, id => new Event(id));
    }
}
