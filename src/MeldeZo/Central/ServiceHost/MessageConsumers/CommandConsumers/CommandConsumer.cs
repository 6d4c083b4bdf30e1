/*
 * Abstract RabbitMQ consumer base that turns each routed message into a command and dispatches it
 * to that command's processor. The routing key is split into a three-segment prefix and a
 * remaining key, and CommandHandlerManager maps that key to both the command type and the
 * processor type. The body is deserialized into the command type, the processor is resolved from
 * the work context, and its Process method is invoked by reflection and awaited. A handler result
 * is stored only after processing succeeds; failures are logged and rethrown.
 */
using AgileLabs;
using AgileLabs.MessageQueue.RabbitMq;
using AgileLabs.AspNet.WebApis.Exceptions;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;

using RabbitMQ.Client.Events;

using System.Reflection;

using IxvaVel.Buses;
using IxvaVel.Buses.Commands;
using IxvaVel.Buses.Settings;
using IxvaVel.Buses.Models;
using IxvaVel.Buses.MessageStores;
using AgileLabs.WorkContexts.Extensions;

namespace MeldeZo.Central.ServiceHost.MessageConsumers.CommandConsumers;
public abstract class CommandConsumer : AgileLabsMessageConsumer
{
    public CommandConsumer(DefaultMessageConnectionSetting defaultMessageConnectionSetting
    , ILogger logger
    , CommandHandlerManager commandHandlerManager
    , IHostApplicationLifetime hostApplicationLifetime
    , IServiceProvider serviceProvider) : base(defaultMessageConnectionSetting, logger, hostApplicationLifetime, serviceProvider, 1000)
    {
        CommandHandlerManager = commandHandlerManager;
    }
    private CommandHandlerManager CommandHandlerManager { get; set; }


    /// <summary>
    /// Example: routing key "a.b.c.my.ns.docommand" gives prefix "a.b.c" and key "my.ns.docommand",
    /// which must equal a lowercased full type name held by CommandHandlerManager. A key with three
    /// or fewer segments, such as "a.b.c", gives an empty key, which is rejected below. The key is
    /// not lowercased here, so uppercase letters never match.
    /// </summary>
    protected override async Task ConsumerAsync(BasicDeliverEventArgs e, string bodyMessage, IWorkContextCore workContext)
    {
        // 取前三段routing key, 作为当前处理Command的类型
        var commandTypeCode = string.Join(".", e.RoutingKey.Split('.').Take(3));
        // 取routing key并去掉前三段routing key
        var commandTypeKey = e.RoutingKey.Length > commandTypeCode.Length ? e.RoutingKey.Substring(commandTypeCode.Length + 1) : string.Empty;

        _logger.LogTrace("收到Command: " + commandTypeKey + " 并开始处理");

        if (string.IsNullOrWhiteSpace(commandTypeKey))
        {
            throw new ApiException("", $"无法根据RoutingKey识别当前消息, RoutingKey:[{e.RoutingKey}]");
        }

        var commandType = CommandHandlerManager.GetCommandType(commandTypeKey);
        if (commandType == null)
        {
            throw new ApiException("", $"未找到CommandType:[{commandTypeKey}]");
        }
        // A null result from deserialization and an object that is not a Command are both reported
        // as a deserialization failure.
        var commandObject = JsonConvert.DeserializeObject(bodyMessage, commandType) ?? throw new ApiException("", $"Command实体反序列化失败, CommandType:[{commandType.FullName}]");

        if (commandObject is not Command command)
        {
            throw new ApiException("", $"Command实体反序列化失败, CommandType:[{commandType.FullName}]");
        }
        var processorType = CommandHandlerManager.GetCommandProcessorType(commandTypeKey);
        if (processorType == null)
        {
            throw new ApiException("", $"未找到Command:[{commandType.FullName}]对应的CommandProcssorType");
        }
        var commandHandler = workContext.Resolve(processorType);
        _logger.LogTrace("开始处理Command: " + commandType.FullName);
        // The result is filled in as Success ahead of time. Because the catch rethrows, it is
        // stored only on the success path.
        var messageHandleResult = new MessageHandlerResult()
        {
            MessageId = command.CommandId,
            RoutingKey = e.RoutingKey,
            MessageType = MessageTypeEnum.Command,
            MessageBody = bodyMessage,
            HandlerNode = Environment.MachineName,
            Logged = DateTime.Now,
            HandleResult = HandleResultEnum.Success,
        };
        try
        {
            // GetMethod looks for a public Process method whose single parameter is exactly
            // commandType. The Task it returns is awaited, so exceptions from an async processor
            // surface in the catch below.
            await ((Task)processorType.GetMethod("Process", new[] { commandType
            })!.Invoke(commandHandler, new object[]
            {
                command
            })!).ConfigureAwait(false);
            _logger.LogTrace("Command:" + commandType.FullName + " 处理完成");
            messageHandleResult.HandleResult = HandleResultEnum.Success;
        }
        catch (Exception exception)
        {
            var commandProcessingErrorMessage = $"Command:{commandType.FullName}#{command.CommandId.ToString() ?? "NOCOMMANDID"}处理中出现异常, {exception.Message}";
            messageHandleResult.HandleResult = HandleResultEnum.Exception;
            messageHandleResult.ResultMessage = commandProcessingErrorMessage;

            _logger.LogError(exception, commandProcessingErrorMessage);
            // Rethrowing passes the failure on to the base consumer and skips storing the result
            // record.
            throw;
        }
        // The store is resolved only after success. A missing registration throws here, after the
        // command has already been processed.
        var messageHandlerResultStore = workContext.Resolve<IMessageBusStore>() ?? throw new NullReferenceException("messageHandleResultRepository不能为null");

        await messageHandlerResultStore.AddMessageHandlerResult(messageHandleResult);

    }
}
