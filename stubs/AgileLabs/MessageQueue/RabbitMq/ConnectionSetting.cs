// Stand-in for the outside AgileLabs framework: where a RabbitMQ consumer or publisher connects.
namespace AgileLabs.MessageQueue.RabbitMq
{
    public enum CompressionTypes
    {
        None
    }

    public class ConnectionSetting
    {
        /// <summary>
        /// The broker's AMQP URI, e.g. amqp://guest:guest@localhost:5672/.
        /// </summary>
        public Uri? Uri { get; private set; }

        public string? AppId { get; set; }

        /// <summary>
        /// A topic exchange, declared durable when first used.
        /// </summary>
        public string Exchange { get; set; } = string.Empty;

        public CompressionTypes Compression { get; set; }

        public void LoadFromConnectionString(string? connectionString)
        {
            Uri = new Uri(connectionString ?? throw new ArgumentNullException(nameof(connectionString)));
        }
    }
}
