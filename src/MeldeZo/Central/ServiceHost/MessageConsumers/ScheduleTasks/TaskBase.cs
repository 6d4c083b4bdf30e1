/*
 * Runs a periodic job on a background loop and guards each round with a Redis lock keyed by the
 * concrete type, so one holder at a time runs a round. StartAsync starts the loop without awaiting
 * it. The loop counts one-second ticks. When the period is reached, or the last round asked to
 * skip the wait, it takes the lock, runs the subclass's RunTask in a new work-context scope,
 * releases the lock and logs any failure.
 */
using System.Runtime.ExceptionServices;
using AgileLabs;
using AgileLabs.AgileLabContexts;
using AgileLabs.Caching.Redis;
using Polly;
using Polly.Retry;
using StackExchange.Redis;

namespace MeldeZo.Central.ServiceHost.MessageConsumers.ScheduleTasks;

public abstract class TaskBase : IHostedService
{
    private readonly AsyncRetryPolicy _redisOperationPolicy;
    private readonly IRedisClient _redisClient;
    private readonly ILogger _logger;

    protected TaskBase(IRedisClient redisClient, ILogger logger)
    {
        // Redis timeouts are retried every two seconds with no limit, so a lock call waits until
        // Redis answers; other exceptions pass straight through.
        _redisOperationPolicy = Policy
            .Handle<RedisTimeoutException>()
            .WaitAndRetryForeverAsync(retryAttempt =>TimeSpan.FromSeconds(2));

        _redisClient = redisClient;
        _logger = logger;
    }

    protected abstract int RunPeriosInSeconds { get; set; }

#pragma warning disable IDE1006 // Naming Styles
    /// <summary>
    /// Formatted with the lowercased full type name, so each subclass gets its own key, and the
    /// same subclass on several hosts shares one.
    /// </summary>
    private readonly string _taskSyncLockerNamePattern = "lock:bizcusm:task:tasktype:{0}";
#pragma warning restore IDE1006 // Naming Styles

    private async Task<bool> GetLocker(CancellationToken cancellationToken = default(CancellationToken))
    {
        return await _redisOperationPolicy.ExecuteAsync(async cToken =>
        {
            // The lock holds the value 1 and expires after 120 seconds, which bounds how long a
            // dead holder blocks other hosts.
            return await _redisClient.LockTakeAsync($"{string.Format(_taskSyncLockerNamePattern, GetType().FullName.ToLower())}", 1, TimeSpan.FromSeconds(120))
                .ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    private async Task<bool> ReleaseLocker(CancellationToken cancellationToken = default(CancellationToken))
    {
        return await _redisOperationPolicy.ExecuteAsync(async cToken =>
        {
            return await _redisClient.LockReleaseAsync($"{string.Format(_taskSyncLockerNamePattern, GetType().FullName.ToLower())}", 1).ConfigureAwait(false);
        }, cancellationToken).ConfigureAwait(false);
    }

    public async Task StartAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("StartAsync");

        // Not awaited, so host startup does not wait on the endless loop.
        Task.Factory.StartNew(StartTask);

        await Task.CompletedTask;
    }

    private async Task StartTask()
    {
        //wait for service startup
        int count = 0;
        var processResult = new TaskProcessResult();
        while (true)
        {
            // A failed round, of the task or of Redis, is logged and the loop goes on, so one
            // failure does not end the schedule on this host.
            try
            {
                await Task.Delay(1000);
                count++;
                // With RunPeriosInSeconds at 60, this check passes on the 60th tick. If the
                // previous round set IgnoreWaitAndContinue, the very next tick runs.
                if (count < RunPeriosInSeconds && !processResult.IgnoreWaitAndContinue)
                    continue;

                count = 0;

                // The count is already reset, so a host that loses the lock waits a full period.
                // processResult is kept, so a pending IgnoreWaitAndContinue retries every tick.
                if (!await GetLocker().ConfigureAwait(false))
                    continue;

                Exception error = null;
                try
                {
                    using (var workContextScope = Context.CreateScopeWithWorkContext())
                    {
                        processResult = new TaskProcessResult();
                        await RunTask(workContextScope.WorkContext, processResult).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    error = ex;
                }

                // Released before the rethrow, so a failed round frees the lock instead of holding
                // it until expiry. The rethrow keeps the original stack for the log below.
                await ReleaseLocker().ConfigureAwait(false);

                if (error != null)
                    ExceptionDispatchInfo.Capture(error).Throw();
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Task round failed");
            }
        }
    }

    protected abstract Task RunTask(IWorkContextCore workContextCore, TaskProcessResult processResult);

    public async Task StopAsync(CancellationToken cancellationToken)
    {
        _logger.LogInformation("StopAsync");

        await Task.CompletedTask;
    }
}
