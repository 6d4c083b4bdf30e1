namespace IxvaVel.Buses;

/// <summary>
/// The message bus of one request scope.
/// </summary>
public interface IBus
{
}
