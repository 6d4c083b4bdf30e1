/*
 * Scheduled task on TaskBase whose RunTask returns a completed task without reading the work
 * context or changing processResult.
 */
using AgileLabs;
using AgileLabs.Caching.Redis;
using Microsoft.Extensions.Logging;

namespace MeldeZo.Central.ServiceHost.MessageConsumers.ScheduleTasks;

public class ConsumerErrorMessageQueueTask : TaskBase
{
    /// <summary>
    /// Set to 15 for this task; TaskBase decides how it is used.
    /// </summary>
    protected override int RunPeriosInSeconds { get; set; } = 15;

    public ConsumerErrorMessageQueueTask(IRedisClient redisClient, ILogger<ConsumerErrorMessageQueueTask> logger) : base(redisClient, logger)
    { }

    protected override async Task RunTask(IWorkContextCore workContextCore, TaskProcessResult processResult)
    {
        await Task.CompletedTask;
    }
}
