/*
 * Turns each delivered event message into calls on its subscriber handlers and records the
 * outcome. The routing key, minus its first three dot-separated segments, is the event key. The
 * mapping manager maps that key to a CLR type for Json.NET deserialization and to a list of
 * subscriber types. Each subscriber's Handle method is invoked by reflection, all of them
 * concurrently. Handler failures and a five-minute overall timeout are collected as error strings.
 * A MessageHandlerResult, Succeed unless errors were collected, is then written to the resolved
 * IMessageBusStore.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using AgileLabs;
using AgileLabs.MessageQueue.RabbitMq;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using RabbitMQ.Client.Events;
using IxvaVel.Buses.Events;
using IxvaVel.Buses.MessageStores;
using IxvaVel.Buses.Models;
using IxvaVel.Buses.Settings;
using IxvaVel;
using IxvaVel.Buses;
using AgileLabs.WorkContexts.Extensions;
using AgileLabs.AspNet.WebApis.Exceptions;

namespace MeldeZo.Central.ServiceHost.MessageConsumers.EventConsumers;

/// <summary>
/// Abstract, so a concrete subclass such as SubSystemEventConsumer is what gets constructed.
/// </summary>
public abstract class DomainEventConsumer : AgileLabsMessageConsumer
{
    private readonly EventHandlerMappingManager _eventHandlerMappingManager;

    public DomainEventConsumer(DefaultMessageConnectionSetting connectionSetting,
        Microsoft.Extensions.Logging.ILogger logger, EventHandlerMappingManager eventHandlerMappingManager,
        IHostApplicationLifetime applicationLifetime, IServiceProvider serviceProvider) : base(connectionSetting, logger,
        applicationLifetime, serviceProvider, 1000)
    {
        // A missing mapping manager fails here at construction rather than on the first message.
        _eventHandlerMappingManager = eventHandlerMappingManager ?? throw new ArgumentNullException(nameof(eventHandlerMappingManager));
    }
    protected override async Task ConsumerAsync(BasicDeliverEventArgs e, string bodyMessage, IWorkContextCore workContext)
    {
        // Keeps the first three segments: "shop.orders.event.order.created" gives
        // "shop.orders.event".
        var eventTypeCode = string.Join(".", e.RoutingKey.Split('.').Take(3));

        // The rest after the separating dot is the event key, "order.created" in that example; a
        // routing key of three or fewer segments, or one ending in a dot right after the third,
        // yields an empty string.
        var eventTypeKey = e.RoutingKey.Length > eventTypeCode.Length ? e.RoutingKey.Substring(eventTypeCode.Length + 1) : string.Empty;

        // Throwing here, as with the next two checks, ends the call before any
        // MessageHandlerResult is written.
        if (string.IsNullOrWhiteSpace(eventTypeKey))
        {
            throw new ApiException(message: $"无法根据RoutingKey识别当前消息, RoutingKey:[{e.RoutingKey}]");
        }

        var eventType = this._eventHandlerMappingManager.GetEventType(eventTypeKey);

        if (eventType == null)
        {
            throw new ApiException(message: $"未找到EventType:[{eventTypeKey}]");
        }

        // A body of JSON null deserializes to null and fails the check below, as does an object
        // whose mapped type does not derive from DomainEvent.
        var eventMessage = JsonConvert.DeserializeObject(bodyMessage, eventType);

        if (!(eventMessage is DomainEvent eventPayload))
        {
            throw new ApiException(message: $"EventMessage实体反序列化失败, CommandType:[{eventType.FullName}]");
        }

        _logger.LogInformation($"开始处理事件: {eventType.FullName} #[{eventPayload.EventId}]");

        // Starts as Succeed and switches to Failed only when errors were collected, so an event
        // with no subscribers is still stored as succeeded.
        var messageHandlerResult = new MessageHandlerResult
        {
            MessageId = eventPayload.EventId,
            RoutingKey = e.RoutingKey,
            MessageType = MessageTypeEnum.Event,
            MessageBody = bodyMessage,
            HandlerNode = Environment.MachineName,
            Logged = DateTime.Now,
            HandleResult = HandleResultEnum.Succeed
        };

        var eventSubscribers = _eventHandlerMappingManager.GetEventSubscriberTypeList(eventTypeKey);

        if (eventSubscribers.Any())
        {
            var tasks = new List<Task>();

            var errors = new List<string>();

            // Every handler task is started before any is awaited, so subscribers run concurrently
            // and may add errors at the same time.
            foreach (var eventSubscriber in eventSubscribers)
            {
                tasks.Add(HandleAsync(eventSubscriber));
            }

            async Task HandleAsync(Type eventSubscriber)
            {
                // Each subscriber is resolved in its own scope, so scoped services are not shared
                // between handlers; the scope ends when its handler's task does.
                using (var workContextScope = workContext.CreateScopeWithWorkContext())
                {
                    try
                    {
                        var eventHandler = workContextScope.WorkContext.Resolve(eventSubscriber);

                        // Finds a Handle method taking exactly the event type and casts its return
                        // to Task; a missing method, a non-Task return or a thrown exception all
                        // land in the catch below as this subscriber's error.
                        var methodTask = (Task)eventSubscriber.GetMethod("Handle", new Type[] { eventType })
                            .Invoke(eventHandler, new object[] { eventPayload });

                        await methodTask;
                    }
                    catch (Exception ex)
                    {
                        // This is caught per subscriber, also when its task faults, so the rest
                        // still run. Each message becomes one entry of the JSON array stored as
                        // ResultMessage.
                        var error = $"Event:{eventType.Name}#{eventPayload?.EventId.ToString() ?? "NOEVENTID"}的订阅方{eventSubscriber.Name}处理中出现异常, 其他订阅者继续执行, {ex.FullMessage()}";

                        // Locked because concurrent handlers may add to the list together.
                        lock (errors)
                        {
                            errors.Add(error);
                        }

                        _logger.LogError(ex, error);
                    }
                }
            }

            // Waits up to five minutes for all started handler tasks; handlers still running then
            // count as an error.
            try
            {
                // WaitAsync only stops waiting and does not cancel the handlers; an exception from
                // outside HandleAsync's try, such as creating the scope, is not caught here and
                // leaves ConsumerAsync.
                await Task.WhenAll(tasks).WaitAsync(TimeSpan.FromMinutes(5));
            }
            catch (TimeoutException)
            {
                lock (errors)
                {
                    errors.Add($"Event:{eventType.Name}#{eventPayload.EventId}的订阅方5分钟内未处理完成");
                }
            }

            // Locked because handlers that outlived the timeout may still be appending.
            lock (errors)
            {
                if (errors.Any())
                {
                    messageHandlerResult.HandleResult = HandleResultEnum.Failed;

                    // Stored as a JSON array of strings, one per failure.
                    messageHandlerResult.ResultMessage = JsonConvert.SerializeObject(errors);
                }
            }
        }

        // Resolved from the message's own work context, not a subscriber scope, and reached for
        // both outcomes.
        var messageStore = workContext.Resolve<IMessageBusStore>();

        if (messageStore == null)
        {
            throw new NullReferenceException("messageHandleResultRepository不能为null");
        }

        // Exceptions from here propagate to the caller.
        await messageStore.AddMessageHandlerResult(messageHandlerResult);

        _logger.LogInformation($"结束处理事件: {eventType.FullName} #[{eventPayload.EventId}]");
    }
}
