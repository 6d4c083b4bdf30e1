/*
 * At construction, builds a lookup from each DomainEvent subclass's full name to that type and the
 * types the type finder returns as implementing IDomainEventSubscriber for it. Consumers then turn
 * a received type name into an event type and its subscribers.
 */
using AgileLabs.TypeFinders;
using IxvaVel.Buses.Events;

namespace MeldeZo.Central.ServiceHost.MessageConsumers.EventConsumers
{
    /// <summary>
    /// Maps each event type full name, matched without case, to the event type and all its
    /// subscriber types.
    /// </summary>
    public class EventHandlerMappingManager
    {
        private Dictionary<string, Tuple<Type, List<Type>>> _eventTypeCache = new Dictionary<string, Tuple<Type, List<Type>>>(StringComparer.OrdinalIgnoreCase);

        public EventHandlerMappingManager(ITypeFinder typeFinder)
        {
            var eventTypes = typeFinder.FindClassesOfType<DomainEvent>(true);
            foreach (var eventType in eventTypes)
            {
                var subscriberType = typeof(IDomainEventSubscriber<>).MakeGenericType(eventType);
                var subscriberTypes = typeFinder.FindClassesOfType(subscriberType, true).ToList();
                // Add throws if two event types share a full name that differs only in case, such
                // as App.OrderPaid and App.orderpaid.
                _eventTypeCache.Add(eventType.FullName!, new Tuple<Type, List<Type>>(eventType, subscriberTypes));
            }
        }

        public Type? GetEventType(string eventTypeKey)
        {
            return _eventTypeCache.TryGetValue(eventTypeKey, out var entry) ? entry.Item1 : null;
        }

        public List<Type> GetEventSubscriberTypeList(string eventTypeKey)
        {
            // An unknown key gives a new empty list, so callers can loop without a null check. A
            // known key returns the cached list itself.
            return _eventTypeCache.TryGetValue(eventTypeKey, out var entry) ? entry.Item2 : new List<Type>();
        }
    }
}
