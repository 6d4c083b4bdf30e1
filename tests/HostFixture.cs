/*
 * Provides xUnit fixtures that start the real web app in a chosen environment on an ephemeral
 * loopback port. They also offer helpers to send HTTP requests, publish to RabbitMQ, seed login
 * sessions in Redis and poll PostgreSQL until a row appears. DevelopmentHost serves the web API
 * tests, and ProductionHost also waits until the consumer queues are being consumed. Each
 * collection definition shares one fixture instance among its test classes, and InitializeAsync
 * must finish before any helper is used, because all of them read App or Client.
 */
using System.Text;
using AgileLabs.WebApp;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using RabbitMQ.Client;
using StackExchange.Redis;
using Xunit;

// The host keeps process-wide state (the framework's context), so one host runs at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeldeZo.Tests;

/// <summary>
/// The real host, built by the framework's start as Program builds it, on a free loopback port,
/// with the servers of appsettings.json.
/// </summary>
public abstract class HostFixture : IAsyncLifetime
{
    private readonly string _environment;

    protected HostFixture(string environment)
    {
        _environment = environment;
    }

    public WebApplication App { get; private set; } = null!;

    public HttpClient Client { get; private set; } = null!;

    public IConfiguration Configuration => App.Configuration;

    public virtual async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port, and the content root points at the test output
        // folder, so the appsettings copied there are the ones loaded.
        App = AgileLabsWebApp.Build(new[] { "--environment", _environment, "--urls", "http://127.0.0.1:0", "--contentRoot", AppContext.BaseDirectory });
        await App.StartAsync();
        // The real address, with its chosen port, is known only after StartAsync, so the client is
        // created from it here.
        var address = App.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Client = new HttpClient { BaseAddress = new Uri(address) };
    }

    public async Task DisposeAsync()
    {
        Client.Dispose();
        await App.StopAsync();
        await App.DisposeAsync();
    }

    /// <summary>
    /// A session and its account, written to Redis the way the login service writes them.
    /// </summary>
    public async Task<(string Ssid, long AccountId)> CreateSessionAsync(DateTime expireTime, string accountType = "Tenant", string? ssid = null)
    {
        ssid ??= Guid.NewGuid().ToString("N");
        // NextInt64's upper bound is exclusive, so ids run from 1 to long.MaxValue − 1; the ttid
        // is derived from the id, so each session gets its own.
        var accountId = Random.Shared.NextInt64(1, long.MaxValue);
        var redis = App.Services.GetRequiredService<IConnectionMultiplexer>().GetDatabase();
        // Both keys expire in Redis after 10 minutes whatever expireTime is; expireTime only goes
        // into the session payload.
        await redis.StringSetAsync($"loginsession:{ssid}", JsonConvert.SerializeObject(new { SessionKey = ssid, AccountId = accountId, AccountType = accountType, Ttid = $"t{accountId}", TenantId = 7, ExpireTime = expireTime }), TimeSpan.FromMinutes(10));
        await redis.StringSetAsync($"loginaccount:{accountId}", JsonConvert.SerializeObject(new { AccountId = accountId, UserName = $"user{accountId}" }), TimeSpan.FromMinutes(10));
        return (ssid, accountId);
    }

    public async Task<JObject> SendAsync(HttpMethod method, string url, string? authorization = null, string? body = null, string? cookie = null)
    {
        using var request = new HttpRequestMessage(method, url);
        if (authorization != null)
        {
            // TryAddWithoutValidation sends any scheme or malformed value unchanged, so tests can
            // pass arbitrary Authorization text.
            request.Headers.TryAddWithoutValidation("Authorization", authorization);
        }
        if (cookie != null)
        {
            request.Headers.Add("Cookie", cookie);
        }
        if (body != null)
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }
        using var response = await Client.SendAsync(request);
        // The body is parsed whatever the status code; a non-JSON or non-object body makes
        // JObject.Parse throw.
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    public async Task PublishAsync(string exchange, string routingKey, string body)
    {
        // Opens a new connection and channel for each publish and disposes both afterwards.
        var factory = new ConnectionFactory { Uri = new Uri(Configuration["MessageQueueSettings:DefaultMqHost"]!) };
        await using var connection = await factory.CreateConnectionAsync();
        await using var channel = await connection.CreateChannelAsync();
        await channel.BasicPublishAsync(exchange, routingKey, Encoding.UTF8.GetBytes(body));
    }

    /// <summary>
    /// The first row of the query, waiting up to 20 seconds for it.
    /// </summary>
    public async Task<Dictionary<string, object?>> WaitForRowAsync(string sql, string parameter)
    {
        // 100 attempts 200 ms apart give roughly the 20 seconds of the summary, plus query time.
        for (var attempt = 0; attempt < 100; attempt++)
        {
            await using var connection = new NpgsqlConnection(Configuration.GetConnectionString("Default"));
            await connection.OpenAsync();
            await using var command = new NpgsqlCommand(sql, connection);
            command.Parameters.AddWithValue("p", parameter);
            await using var reader = await command.ExecuteReaderAsync();
            if (await reader.ReadAsync())
            {
                // Maps each column name to its value, with DBNull turned into null; only the first
                // row is read.
                return Enumerable.Range(0, reader.FieldCount).ToDictionary(reader.GetName, i => reader.IsDBNull(i) ? null : reader.GetValue(i));
            }
            await Task.Delay(200);
        }
        // The SQL text becomes the message, so a failing test shows which query never matched.
        throw new TimeoutException(sql);
    }
}

public class DevelopmentHost : HostFixture
{
    public DevelopmentHost() : base("Development")
    {
    }
}

/// <summary>
/// Hosts the consumers; ready once each of their queues has its consumer.
/// </summary>
public class ProductionHost : HostFixture
{
    public ProductionHost() : base("Production")
    {
    }

    public override async Task InitializeAsync()
    {
        await base.InitializeAsync();
        var factory = new ConnectionFactory { Uri = new Uri(Configuration["MessageQueueSettings:DefaultMqHost"]!) };
        await using var connection = await factory.CreateConnectionAsync();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        foreach (var queue in new[] { "commands_center", "events_center", "error_message" })
        {
            // ConsumerCount is unsigned, so the counter is declared as 0u.
            for (var consumers = 0u; consumers == 0;)
            {
                // The 60-second token cancels this delay, so a queue that never gets a consumer
                // fails fixture setup instead of hanging.
                await Task.Delay(200, timeout.Token);
                // A new channel on each try, because a passive declare on a missing queue closes
                // its channel with an error.
                await using var channel = await connection.CreateChannelAsync();
                // A failed declare, for example while the queue does not yet exist, counts as zero
                // consumers, so the loop tries again.
                consumers = await channel.QueueDeclarePassiveAsync(queue).ContinueWith(declare => declare.IsCompletedSuccessfully ? declare.Result.ConsumerCount : 0);
            }
        }
    }
}

[CollectionDefinition(nameof(DevelopmentHost))]
public class DevelopmentHostCollection : ICollectionFixture<DevelopmentHost>
{
}

[CollectionDefinition(nameof(ProductionHost))]
public class ProductionHostCollection : ICollectionFixture<ProductionHost>
{
}
