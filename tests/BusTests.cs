/*
 * Integration tests that publish messages to RabbitMQ through the shared production host, then
 * poll PostgreSQL for the row the consumers write and check its columns. The probe command, events
 * and subscribers record what they handled in static collections, so a test can also confirm, once
 * the row exists, that each handler actually ran. Failing probes throw at different moments to
 * check that every subscriber's error ends up in one result. The schedule-task test does not go
 * through the bus: it starts a task directly and polls its run counter.
 */
using System.Collections.Concurrent;
using AgileLabs;
using AgileLabs.Caching.Redis;
using IxvaVel.Buses.Commands;
using IxvaVel.Buses.Events;
using MeldeZo.Central.ServiceHost.MessageConsumers.ScheduleTasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Xunit;

namespace MeldeZo.Tests;

public class ProbeCommand : Command
{
    public string? Text { get; set; }
}

public class ProbeCommandProcessor : ICommandProcessor<ProbeCommand>, IScoped
{
    /// <summary>
    /// Static, so the test can read what any processor instance recorded; keyed by command id so
    /// each test finds only its own command.
    /// </summary>
    public static readonly ConcurrentDictionary<Guid, string?> Processed = new();

    public Task Process(ProbeCommand command)
    {
        Processed[command.CommandId] = command.Text;
        return Task.CompletedTask;
    }
}

public class ProbeEvent : DomainEvent
{
}

public class FailingProbeEvent : DomainEvent
{
}

public class FirstProbeSubscriber : IDomainEventSubscriber<ProbeEvent>, IScoped
{
    /// <summary>
    /// Thread-safe bag of handled event ids, checked by the event test after the result row
    /// appears.
    /// </summary>
    public static readonly ConcurrentBag<Guid> Handled = new();

    public Task Handle(ProbeEvent domainEvent)
    {
        Handled.Add(domainEvent.EventId);
        return Task.CompletedTask;
    }
}

/// <summary>
/// Awaits I/O, then uses its scope.
/// </summary>
public class SecondProbeSubscriber : IDomainEventSubscriber<ProbeEvent>, IScoped
{
    public static readonly ConcurrentBag<Guid> Handled = new();
    private readonly IServiceProvider _services;

    public SecondProbeSubscriber(IServiceProvider services)
    {
        _services = services;
    }

    public async Task Handle(ProbeEvent domainEvent)
    {
        // Resolving a service after the delay throws if the scope that built this subscriber was
        // disposed meanwhile, so the Handled check also covers scope lifetime across an await.
        await Task.Delay(100);
        _services.GetRequiredService<IWorkContextCore>();
        Handled.Add(domainEvent.EventId);
    }
}

public class ThrowingProbeSubscriber : IDomainEventSubscriber<FailingProbeEvent>, IScoped
{
    /// <summary>
    /// Not async, so the exception is thrown synchronously from Handle; the global-event test still
    /// expects the late subscriber's message in the same result.
    /// </summary>
    public Task Handle(FailingProbeEvent domainEvent) => throw new InvalidOperationException("probe subscriber failed");
}

public class LateThrowingProbeSubscriber : IDomainEventSubscriber<FailingProbeEvent>, IScoped
{
    public async Task Handle(FailingProbeEvent domainEvent)
    {
        await Task.Delay(100);
        throw new InvalidOperationException("late probe failure");
    }
}

public class FlakyProbeTask : TaskBase
{
    /// <summary>
    /// A public field so Interlocked can take it by ref; the test polls it from another thread.
    /// </summary>
    public int Runs;

    public FlakyProbeTask(IRedisClient redisClient) : base(redisClient, NullLogger.Instance)
    {
    }

    protected override int RunPeriosInSeconds { get; set; } = 1;

    protected override Task RunTask(IWorkContextCore workContextCore, TaskProcessResult processResult)
    {
        // The first run increments Runs to 1 and throws; every later run increments and completes,
        // so Runs reaching 2 proves a run followed the failure.
        return Interlocked.Increment(ref Runs) == 1 ? throw new InvalidOperationException("first run fails") : Task.CompletedTask;
    }
}

[Collection(nameof(ProductionHost))]
public class BusTests
{
    /// <summary>
    /// The message id arrives as text and is cast to uuid in SQL, because WaitForRowAsync binds
    /// every parameter as a string.
    /// </summary>
    private const string ResultSql = "SELECT * FROM message_handler_results WHERE message_id = @p::uuid";
    private const string ErrorSql = "SELECT * FROM consumer_error_messages WHERE routing_key = @p";
    private readonly ProductionHost _host;

    public BusTests(ProductionHost host)
    {
        _host = host;
    }

    [Fact]
    public async Task Command_runs_its_processor_and_is_stored_as_success()
    {
        var command = new ProbeCommand { Text = "hello" };

        await _host.PublishAsync("ex_default", "meldezo.center.command." + typeof(ProbeCommand).FullName!.ToLower(), JsonConvert.SerializeObject(command));
        var row = await _host.WaitForRowAsync(ResultSql, command.CommandId.ToString());

        Assert.Equal("hello", ProbeCommandProcessor.Processed[command.CommandId]);
        Assert.Equal("Command", row["message_type"]);
        Assert.Equal("Success", row["handle_result"]);
    }

    [Theory]
    [InlineData("meldezo.center.command.no.such.command", "未找到CommandType")]
    [InlineData("meldezo.center.command.", "无法根据RoutingKey识别当前消息")]
    [InlineData("meldezo.center.event.No.Such.Event", "未找到EventType")]
    public async Task Message_that_no_consumer_can_handle_is_stored_as_consumer_error(string routingKey, string error)
    {
        // A fresh marker in the body is the only way to find this message's error row, because the
        // routing keys repeat across cases.
        var marker = Guid.NewGuid().ToString();

        await _host.PublishAsync("ex_default", routingKey, $"{{\"Marker\":\"{marker}\"}}");
        var row = await _host.WaitForRowAsync("SELECT * FROM consumer_error_messages WHERE orignal_message LIKE '%' || @p || '%'", marker);

        Assert.Equal(routingKey, row["routing_key"]);
        Assert.Equal("ex_default", row["exchange"]);
        Assert.Contains(error, (string?)row["exception"]);
        // Expects a single attempt, since an unrecognised message is recorded as an error rather
        // than retried.
        Assert.Equal(1, row["process_times"]);
    }

    [Fact]
    public async Task Event_runs_all_subscribers_and_is_stored_as_succeed()
    {
        var domainEvent = new ProbeEvent();

        await _host.PublishAsync("ex_default", "meldezo.center.event." + typeof(ProbeEvent).FullName, JsonConvert.SerializeObject(domainEvent));
        var row = await _host.WaitForRowAsync(ResultSql, domainEvent.EventId.ToString());

        Assert.Contains(domainEvent.EventId, FirstProbeSubscriber.Handled);
        Assert.Contains(domainEvent.EventId, SecondProbeSubscriber.Handled);
        Assert.Equal("Event", row["message_type"]);
        Assert.Equal("Succeed", row["handle_result"]);
    }

    [Fact]
    public async Task Global_event_whose_subscriber_throws_is_stored_as_failed_with_the_error()
    {
        var domainEvent = new FailingProbeEvent();

        await _host.PublishAsync("ex_default", "meldezo.global.event." + typeof(FailingProbeEvent).FullName!.ToUpper(), JsonConvert.SerializeObject(domainEvent));
        var row = await _host.WaitForRowAsync(ResultSql, domainEvent.EventId.ToString());

        Assert.Equal("Failed", row["handle_result"]);
        Assert.Contains("probe subscriber failed", (string?)row["result_message"]);
        Assert.Contains("late probe failure", (string?)row["result_message"]);
    }

    [Theory]
    [InlineData("{\"Id\":1}", "{\"Id\":1}", "{\"Message\":\"boom\"}", "{\"Message\":\"boom\"}")]
    [InlineData("\"plain text\"", null, "{\"Message\":\"boom\"}", "{\"Message\":\"boom\"}")]
    [InlineData("\"big\"", null, "{\"Message\":\"boom\"}", "{\"Message\":\"boom\"}")]
    [InlineData("{\"Id\":1}", "{\"Id\":1}", "\"boom\"", "{\"exceptionToken\":\"boom\"}")]
    public async Task Error_record_published_directly_is_stored_with_its_fields(string orignalMessage, string? stored, string exception, string storedException)
    {
        var routingKey = "probe." + Guid.NewGuid().ToString("N");
        // The "big" case swaps in a JSON array holding one string of 5242880 characters (5 × 1024
        // × 1024), and like the plain-string case it expects no stored original message.
        if (orignalMessage == "\"big\"")
        {
            orignalMessage = $"[\"{new string('x', 5242880)}\"]";
        }

        // The error record goes straight to ex_consumererrors, so only the error consumer handles
        // it; the unique routing key is how ErrorSql finds the row.
        await _host.PublishAsync("ex_consumererrors", routingKey, $"{{\"RoutingKey\":\"{routingKey}\",\"Exchange\":\"ex_default\",\"OrignalMessage\":{orignalMessage},\"Exception\":{exception},\"ProcessTimes\":3,\"CanRetry\":0,\"Logged\":\"2026-01-02T03:04:05\"}}");
        var row = await _host.WaitForRowAsync(ErrorSql, routingKey);

        Assert.Equal(stored, row["orignal_message"]);
        // Compared as parsed JSON, so whitespace and key order in the stored text do not matter; a
        // bare string exception is expected to be wrapped as an object with an exceptionToken
        // field.
        Assert.True(Newtonsoft.Json.Linq.JToken.DeepEquals(Newtonsoft.Json.Linq.JToken.Parse(storedException), Newtonsoft.Json.Linq.JToken.Parse((string)row["exception"]!)));
        Assert.Equal(3, row["process_times"]);
        Assert.Equal(0, row["can_retry"]);
        Assert.Equal(new DateTime(2026, 1, 2, 3, 4, 5), row["logged"]);
    }

    [Fact]
    public async Task Schedule_task_runs_again_after_a_failed_run()
    {
        var redisClient = _host.App.Services.GetRequiredService<IRedisClient>();
        // An earlier test process may have ended while its task held the lock of this type.
        await redisClient.LockReleaseAsync("lock:bizcusm:task:tasktype:" + typeof(FlakyProbeTask).FullName!.ToLower(), 1);
        // Built directly rather than resolved from the container, so the test holds this instance
        // and can read its Runs.
        var task = new FlakyProbeTask(redisClient);

        await task.StartAsync(CancellationToken.None);
        // Polls up to 50 times at 200 ms, about 10 seconds, and stops early once the second run is
        // seen.
        for (var waited = 0; task.Runs < 2 && waited < 50; waited++)
        {
            await Task.Delay(200);
        }

        Assert.True(task.Runs >= 2);
    }
}
