/*
 * Scheduled task on TaskBase that receives the business message publish pool, a logger and a Redis
 * client; RunTask returns a completed task without reading the work context or changing
 * processResult.
 */
using AgileLabs;
using AgileLabs.Caching.Redis;
using Microsoft.Extensions.Logging;
using IxvaVel.Buses;

namespace MeldeZo.Central.ServiceHost.MessageConsumers.ScheduleTasks;

public  class ConsumerErrorMessageRetryTask : TaskBase
{
    private readonly ILogger<ConsumerErrorMessageRetryTask> _logger;
    private readonly DefaultBizMessagePublishPool _bizMessagePublishPool;

    private const int MAXRETRYTIMES = 10;

    /// <summary>
    /// Set to 15, the same as ConsumerErrorMessageQueueTask.
    /// </summary>
    protected override int RunPeriosInSeconds { get; set; } = 15;


    public ConsumerErrorMessageRetryTask(DefaultBizMessagePublishPool bizMessagePublishPool,
        ILogger<ConsumerErrorMessageRetryTask> logger, IRedisClient redisClient) : base(redisClient, logger)
    {
        // The logger is kept here as well as passed to TaskBase with the Redis client.
        _logger = logger;
        _bizMessagePublishPool = bizMessagePublishPool;
    }

    protected override async Task RunTask(IWorkContextCore workContextCore, TaskProcessResult processResult)
    {
        await Task.CompletedTask;
    }
}
