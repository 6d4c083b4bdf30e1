/*
 * Writes bus records to PostgreSQL. Each public method maps one model onto a named-parameter
 * INSERT. ExecuteAsync opens a new connection for each call, using the string that
 * IDbConnectionStringManager supplies. Nothing is read back, so a failed insert shows up only as
 * an exception from the returned task.
 */
using IxvaVel.Buses.Models;
using IxvaVel.DbUtils;
using Npgsql;

namespace IxvaVel.Buses.MessageStores;

/// <summary>
/// Stores in the tables of MessageBusStore.sql, in the database of the current subsystem.
/// </summary>
public class PostgreSqlMessageBusStore : IMessageBusStore
{
    private readonly IDbConnectionStringManager _dbConnectionStringManager;

    public PostgreSqlMessageBusStore(IDbConnectionStringManager dbConnectionStringManager)
    {
        _dbConnectionStringManager = dbConnectionStringManager;
    }

    public Task AddMessageHandlerResult(MessageHandlerResult messageHandlerResult)
    {
        // Enums are stored by name: HandleResultEnum.Succeed is written as the text "Succeed", not
        // 3. Logged is stored as the caller set it; nothing here fills it in.
        return ExecuteAsync(
            "INSERT INTO message_handler_results (message_id, routing_key, message_type, message_body, handler_node, logged, handle_result, result_message) " +
            "VALUES (@message_id, @routing_key, @message_type, @message_body, @handler_node, @logged, @handle_result, @result_message)",
            new Dictionary<string, object?>
            {
                ["message_id"] = messageHandlerResult.MessageId,
                ["routing_key"] = messageHandlerResult.RoutingKey,
                ["message_type"] = messageHandlerResult.MessageType.ToString(),
                ["message_body"] = messageHandlerResult.MessageBody,
                ["handler_node"] = messageHandlerResult.HandlerNode,
                ["logged"] = messageHandlerResult.Logged,
                ["handle_result"] = messageHandlerResult.HandleResult.ToString(),
                ["result_message"] = messageHandlerResult.ResultMessage
            });
    }

    public Task CreateErrorMessage(ConsumerErrorMessage consumerErrorMessage)
    {
        // The SQL placeholders and dictionary keys must match exactly, including the
        // "orignal_message" spelling. Otherwise the insert fails for a missing parameter.
        return ExecuteAsync(
            "INSERT INTO consumer_error_messages (routing_key, exchange, orignal_message, exception, process_times, can_retry, retry_now, retry_lock, logged) " +
            "VALUES (@routing_key, @exchange, @orignal_message, @exception, @process_times, @can_retry, @retry_now, @retry_lock, @logged)",
            new Dictionary<string, object?>
            {
                ["routing_key"] = consumerErrorMessage.RoutingKey,
                ["exchange"] = consumerErrorMessage.Exchange,
                ["orignal_message"] = consumerErrorMessage.OrignalMessage,
                ["exception"] = consumerErrorMessage.Exception,
                ["process_times"] = consumerErrorMessage.ProcessTimes,
                ["can_retry"] = consumerErrorMessage.CanRetry,
                ["retry_now"] = consumerErrorMessage.RetryNow,
                ["retry_lock"] = consumerErrorMessage.RetryLock,
                ["logged"] = consumerErrorMessage.Logged
            });
    }

    private async Task ExecuteAsync(string sql, Dictionary<string, object?> parameters)
    {
        // Only the builder's connection string is used and the provider type is discarded, so this
        // store opens PostgreSQL connections whatever type is reported.
        var (_, conStrBuilder) = await _dbConnectionStringManager.GetDbConnectionStringAsync();
        // await using closes the connection and command even when opening or inserting throws.
        await using var connection = new NpgsqlConnection(conStrBuilder.ConnectionString);
        await connection.OpenAsync();
        await using var command = new NpgsqlCommand(sql, connection);
        foreach (var parameter in parameters)
        {
            // ADO.NET uses DBNull.Value, not null, to mean SQL NULL, so a null RetryLock, for
            // example, is stored as NULL.
            command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
        }
        await command.ExecuteNonQueryAsync();
    }
}
