// Stand-in for the outside AgileLabs framework: a hosted RabbitMQ queue consumer, handed on to
// RabbitMQ.Client. A delivery that fails is logged, sent to the error exchange where the consumer
// asks for it, and acknowledged.
using System.Text;
using AgileLabs.WorkContexts;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;

namespace AgileLabs.MessageQueue.RabbitMq
{
    public abstract class AgileLabsMessageConsumer : BackgroundService
    {
        /// <summary>
        /// The exchange the application's error-message consumer reads.
        /// </summary>
        public const string ErrorExchange = "ex_consumererrors";

        protected readonly ILogger _logger;
        private readonly ConnectionSetting _connectionSetting;
        private readonly IServiceProvider _serviceProvider;
        private readonly ushort _prefetchCount;
        private IConnection? _connection;

        protected AgileLabsMessageConsumer(ConnectionSetting connectionSetting, ILogger logger, IHostApplicationLifetime hostApplicationLifetime, IServiceProvider serviceProvider, ushort prefetchCount)
        {
            _connectionSetting = connectionSetting;
            _logger = logger;
            _serviceProvider = serviceProvider;
            _prefetchCount = prefetchCount;
        }

        public abstract string QueueName { get; }

        public abstract List<string> BindRoutingKeyPattern { get; }

        protected virtual bool MoveToErrorQueueWhenErrorOccured => true;

        protected abstract Task ConsumerAsync(BasicDeliverEventArgs e, string bodyMessage, IWorkContextCore workContext);

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            var factory = new ConnectionFactory { Uri = _connectionSetting.Uri!, ClientProvidedName = _connectionSetting.AppId };
            _connection = await factory.CreateConnectionAsync(stoppingToken);
            var channel = await _connection.CreateChannelAsync(cancellationToken: stoppingToken);
            await channel.BasicQosAsync(0, _prefetchCount, false, stoppingToken);
            await channel.ExchangeDeclareAsync(_connectionSetting.Exchange, ExchangeType.Topic, durable: true, cancellationToken: stoppingToken);
            await channel.ExchangeDeclareAsync(ErrorExchange, ExchangeType.Topic, durable: true, cancellationToken: stoppingToken);
            await channel.QueueDeclareAsync(QueueName, durable: true, exclusive: false, autoDelete: false, cancellationToken: stoppingToken);
            foreach (var pattern in BindRoutingKeyPattern)
            {
                await channel.QueueBindAsync(QueueName, _connectionSetting.Exchange, pattern, cancellationToken: stoppingToken);
            }

            var consumer = new AsyncEventingBasicConsumer(channel);
            consumer.ReceivedAsync += async (sender, e) =>
            {
                var bodyMessage = Encoding.UTF8.GetString(e.Body.Span);
                try
                {
                    using var scope = new WorkContextScope(_serviceProvider);
                    await ConsumerAsync(e, bodyMessage, scope.WorkContext);
                }
                catch (Exception exception)
                {
                    _logger.LogError(exception, "Consumer {QueueName} failed on {RoutingKey}", QueueName, e.RoutingKey);
                    if (MoveToErrorQueueWhenErrorOccured)
                    {
                        await channel.BasicPublishAsync(ErrorExchange, e.RoutingKey, Encoding.UTF8.GetBytes(CreateErrorRecord(e, bodyMessage, exception)));
                    }
                }
                await channel.BasicAckAsync(e.DeliveryTag, false);
            };
            await channel.BasicConsumeAsync(QueueName, false, consumer, stoppingToken);
        }

        public override async Task StopAsync(CancellationToken cancellationToken)
        {
            await base.StopAsync(cancellationToken);
            if (_connection != null)
            {
                await _connection.CloseAsync(cancellationToken);
            }
        }

        /// <summary>
        /// The original message goes in as JSON where it parses, else as text.
        /// </summary>
        private static string CreateErrorRecord(BasicDeliverEventArgs e, string bodyMessage, Exception exception)
        {
            JToken orignalMessage;
            try
            {
                orignalMessage = JToken.Parse(bodyMessage);
            }
            catch (JsonReaderException)
            {
                orignalMessage = bodyMessage;
            }
            return new JObject
            {
                ["RoutingKey"] = e.RoutingKey,
                ["Exchange"] = e.Exchange,
                ["OrignalMessage"] = orignalMessage,
                ["Exception"] = new JObject
                {
                    ["Type"] = exception.GetType().FullName,
                    ["Message"] = exception.FullMessage(),
                    ["StackTrace"] = exception.StackTrace
                },
                ["ProcessTimes"] = 1,
                ["CanRetry"] = 1,
                ["Logged"] = DateTime.Now
            }.ToString(Formatting.None);
        }
    }
}
