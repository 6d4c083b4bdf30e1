using AgileLabs.Caching.Redis;
using AgileLabs.WebApp.Hosting;
using IxvaVel.Buses.MessageStores;
using IxvaVel.Caching;
using IxvaVel.DbUtils;
using IxvaVel.RpcServices;
using Microsoft.AspNetCore.Authorization;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using StackExchange.Redis;

namespace IxvaVel;

public static class IxvaVelServiceCollectionExtensions
{
    public static IServiceCollection ConfigureSecurityServices(this IServiceCollection services)
    {
        // Singleton, because the work-context extensions resolve it from the root provider.
        services.AddSingleton<LoginSessionCacheService>();
        // Every call request has to be authenticated; an endpoint opts out with [AllowAnonymous].
        services.AddAuthorization(options => options.FallbackPolicy = new AuthorizationPolicyBuilder().RequireAuthenticatedUser().Build());
        return services;
    }

    /// <summary>
    /// The infrastructure on the servers named in the settings: Redis ("ConnectionStrings:Redis")
    /// and the PostgreSQL message store.
    /// </summary>
    public static IServiceCollection RegisterIxvaVelInfraSystem(this IServiceCollection services, AppBuildContext buildContext)
    {
        services.AddMemoryCache();
        services.AddSingleton(buildContext.GetAppHostConfig());
        services.AddSingleton<IConnectionMultiplexer>(_ => ConnectionMultiplexer.Connect(buildContext.Configuration.GetConnectionString("Redis")!));
        services.AddSingleton<IRedisClient, RedisClient>();
        services.AddSingleton<IDbConectionStringProvider, ConfigurationDbConectionStringProvider>();
        services.AddScoped<IMessageBusStore, PostgreSqlMessageBusStore>();
        services.AddScoped<RpcServiceHandler>();
        return services;
    }
}
