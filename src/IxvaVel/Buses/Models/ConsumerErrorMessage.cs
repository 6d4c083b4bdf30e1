namespace IxvaVel.Buses.Models;

/// <summary>
/// A message that a consumer failed on, as the error-message consumer stores it.
/// </summary>
public class ConsumerErrorMessage
{
    public string? RoutingKey { get; set; }

    public string? Exchange { get; set; }

    public string? OrignalMessage { get; set; }

    /// <summary>
    /// JSON.
    /// </summary>
    public string? Exception { get; set; }

    public int ProcessTimes { get; set; }

    public int CanRetry { get; set; }

    public int RetryNow { get; set; }

    public string? RetryLock { get; set; }

    public DateTime Logged { get; set; }
}
