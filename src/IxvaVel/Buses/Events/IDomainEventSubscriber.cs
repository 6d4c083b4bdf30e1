/*
 * Asynchronous handler of one DomainEvent type, found by EventHandlerMappingManager.
 */
namespace IxvaVel.Buses.Events;

public interface IDomainEventSubscriber<TEvent> where TEvent : DomainEvent
{
    Task Handle(TEvent domainEvent);
}
