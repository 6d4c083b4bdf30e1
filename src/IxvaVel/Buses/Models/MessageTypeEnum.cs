/*
 * Kind of bus message, stored by name in message_handler_results.
 */
namespace IxvaVel.Buses.Models;

public enum MessageTypeEnum
{
    Command = 1,
    Event = 2
}
