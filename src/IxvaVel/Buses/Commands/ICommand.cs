/*
 * Contract for bus commands, each identified by a Guid.
 */
namespace IxvaVel.Buses.Commands;

public interface ICommand
{
    Guid CommandId { get; }
}
