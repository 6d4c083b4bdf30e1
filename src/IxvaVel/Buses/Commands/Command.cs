namespace IxvaVel.Buses.Commands;

/// <summary>
/// Base of the commands that modules send; a new command gets a fresh id.
/// </summary>
public abstract class Command : ICommand
{
    public Guid CommandId { get; set; } = Guid.NewGuid();
}
