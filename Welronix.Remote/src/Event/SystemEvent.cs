using System;

namespace Welronix.Remote.Event
{
    /// <summary>
    /// A System group event about a domain; Id carries a number of the event (for a status change
    /// the new DomainStatus).
    /// </summary>
    [Serializable]
    public class SystemEvent : IEvent
    {
        /// <summary>
        /// The domain events of SystemEvents, under the names Connection reads them by.
        /// </summary>
        public enum SystemEventId : uint
        {
            DomainStatusChange = (uint)SystemEvents.DomainStatus,
            DomainConfigChange = (uint)SystemEvents.DomainUpdate
        }

        public SystemEvent(SystemEvents eventId, string domain, long id, string description)
        {
            this.EventId = (uint)eventId;
            this.Domain = domain;
            this.Id = id;
            this.Description = description;
        }

        public uint EventId { get; private set; }

        public string EventName { get { return ((SystemEvents)this.EventId).ToString(); } }

        public EventGroup EventGroup { get { return EventGroup.System; } }

        public string Description { get; private set; }

        public string Domain { get; private set; }

        public long Id { get; private set; }

        public override string ToString()
        {
            return EventName + " -> " + Description;
        }
    }
}
