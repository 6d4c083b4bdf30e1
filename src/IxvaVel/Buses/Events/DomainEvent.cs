namespace IxvaVel.Buses.Events;

/// <summary>
/// Base of the events that modules publish; a new event gets a fresh id.
/// </summary>
public abstract class DomainEvent
{
    public Guid EventId { get; set; } = Guid.NewGuid();
}
