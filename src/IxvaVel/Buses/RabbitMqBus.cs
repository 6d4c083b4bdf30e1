/*
 * Implements the member-less IBus marker and adds no members itself.
 */
namespace IxvaVel.Buses;

public class RabbitMqBus : IBus
{
}
