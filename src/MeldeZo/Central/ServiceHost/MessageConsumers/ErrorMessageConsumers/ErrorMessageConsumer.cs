/*
 * Consumes every message on the error_message queue, bound with "#", and saves each one as a
 * ConsumerErrorMessage. The body is parsed as a JSON object, and RoutingKey, Exchange, Exception,
 * ProcessTimes, CanRetry, OrignalMessage and Logged are copied when present and parsable. Retry
 * state starts at zero with no lock. Moving failures to an error queue is turned off for this
 * consumer, and storage errors are logged and swallowed, so the message still counts as consumed.
 */
using AgileLabs;
using AgileLabs.MessageQueue.RabbitMq;

using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client.Events;

using IxvaVel.Buses;
using IxvaVel.Buses.Models;
using IxvaVel.Buses.MessageStores;
using IxvaVel.Buses.Settings;
using AgileLabs.WorkContexts.Extensions;

namespace MeldeZo.Central.ServiceHost.MessageConsumers.ErrorMessageConsumers;

public class ErrorMessageConsumer : AgileLabsMessageConsumer
{
    /// <summary>
    /// Equal to 5 * 1024 * 1024 characters. Original messages this long or longer are dropped and
    /// not stored.
    /// </summary>
    private const int _maxDocumentLength = 5242880;
    public ErrorMessageConsumer(ErrorMessageConnectionSetting errorMessageConnectionSetting
    , ILogger<ErrorMessageConsumer> logger
    , IHostApplicationLifetime applicationLifetime
    , IServiceProvider serviceProvider)
    : base(errorMessageConnectionSetting, logger, applicationLifetime, serviceProvider, 1000)
    {
    }

    public override string QueueName => "error_message";

    public override List<string> BindRoutingKeyPattern { get => new() { "#" }; }
    protected override bool MoveToErrorQueueWhenErrorOccured => false;
    protected override async Task ConsumerAsync(BasicDeliverEventArgs e, string bodyMessage
    , IWorkContextCore workContext)
    {
        // JObject.Parse throws on a body that is not a JSON object, so such a message fails before
        // anything is stored.
        var errorMessageObject = JObject.Parse(bodyMessage) ?? throw new NullReferenceException("errorMessageObject不能为null");
        // HasValues is false for scalars and empty containers, so only a non-empty object or array
        // is kept. It is re-serialized as compact JSON.
        var orignalMessageJson = errorMessageObject.ContainsKey("OrignalMessage") && errorMessageObject["OrignalMessage"].HasValues ? JsonConvert.SerializeObject(errorMessageObject["OrignalMessage"]) : null;
        // The exception is kept when it is a non-empty object or array, or a non-null scalar.
        var exceptionToken = (errorMessageObject.ContainsKey("Exception") && (errorMessageObject["Exception"].HasValues || errorMessageObject["Exception"] is JValue { Type: not JTokenType.Null })) ? errorMessageObject["Exception"] : null;

        var consumerErrorMessage = new ConsumerErrorMessage()
        {
            RoutingKey = errorMessageObject["RoutingKey"]?.ToString(),
            Exchange = errorMessageObject["Exchange"]?.ToString(),
            RetryNow = 0,
            RetryLock = null,
        };
        // Objects and arrays are stored as indented JSON. A scalar is wrapped instead, so "boom"
        // is stored as {"exceptionToken":"boom"}.
        if (exceptionToken != null)
        {
            if (exceptionToken is JObject jObject)
            {
                consumerErrorMessage.Exception = jObject.ToString();
            }
            else if (exceptionToken is JArray jArray)
            {
                consumerErrorMessage.Exception = jArray.ToString();
            }
            else
            {
                // 将 JValue 或其他类型的Token转换为json string
                consumerErrorMessage.Exception = JsonConvert.SerializeObject(new { exceptionToken });
            }
        }

        // A missing field gives a null string, TryParse fails, and the property keeps its default
        // value.
        if (int.TryParse(errorMessageObject["ProcessTimes"]?.ToString(), out var processTimesInt))
        {
            consumerErrorMessage.ProcessTimes = processTimesInt;
        }
        if (int.TryParse(errorMessageObject["CanRetry"]?.ToString(), out var canRetryInt))
        {
            consumerErrorMessage.CanRetry = canRetryInt;
        }
        // Example: a compact original of 6,000,000 characters fails the length check, and
        // OrignalMessage is left unset.
        if (orignalMessageJson.IsNotNullOrWhitespace() && orignalMessageJson?.Length < _maxDocumentLength)
        {
            consumerErrorMessage.OrignalMessage = orignalMessageJson;
        }

        if (DateTime.TryParse(errorMessageObject["Logged"]?.ToString(), out var loggedTime))
        {
            consumerErrorMessage.Logged = loggedTime;
        }

        // When no store is registered, the message is consumed without being saved.
        var messageBusStore = workContext.Resolve<IMessageBusStore>();
        if (messageBusStore != null)
        {
            try
            {
                await messageBusStore.CreateErrorMessage(consumerErrorMessage);
            }
            catch (Exception messageBusStoreEx)
            {
                // The exception is swallowed, so a storage failure never fails this consumer.
                _logger.LogError(messageBusStoreEx, "MessageBusStore CreateErrorMessage Exception");
            }
        }
    }
}
