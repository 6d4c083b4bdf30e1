namespace IxvaVel.Buses.Models;

/// <summary>
/// How one consumed command or event was handled.
/// </summary>
public class MessageHandlerResult
{
    public Guid MessageId { get; set; }

    public string? RoutingKey { get; set; }

    public MessageTypeEnum MessageType { get; set; }

    public string? MessageBody { get; set; }

    public string? HandlerNode { get; set; }

    public DateTime Logged { get; set; }

    public HandleResultEnum HandleResult { get; set; }

    public string? ResultMessage { get; set; }
}
