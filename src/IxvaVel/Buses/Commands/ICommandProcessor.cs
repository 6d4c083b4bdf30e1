/*
 * Contract for an asynchronous handler of one command type.
 */
namespace IxvaVel.Buses.Commands;

public interface ICommandProcessor<TCommand> where TCommand : ICommand
{
    Task Process(TCommand command);
}
