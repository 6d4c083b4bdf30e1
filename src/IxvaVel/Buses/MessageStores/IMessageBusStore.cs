/*
 * Saves message-handling outcomes and the messages that a consumer failed on.
 */
using IxvaVel.Buses.Models;

namespace IxvaVel.Buses.MessageStores;

public interface IMessageBusStore
{
    Task AddMessageHandlerResult(MessageHandlerResult messageHandlerResult);

    Task CreateErrorMessage(ConsumerErrorMessage consumerErrorMessage);
}
