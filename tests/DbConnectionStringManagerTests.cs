/*
 * Unit tests for DbConnectionStringManager, built over in-memory configuration with a work context
 * set to tenant 7, "t7". The Center subsystem is expected to use ConnectionStrings:Default, while
 * Tenant and Ops read TenantConnectionStrings:7:<subsystem>. Merchant has no entry and must throw.
 * A configured idle lifetime must be kept, with 60 expected where none is set, and the application
 * name must end with the tenant's ttid.
 */
using IxvaVel;
using IxvaVel.ComponetModels;
using IxvaVel.DbUtils;
using IxvaVel.WorkContexts;
using IxvaVel.WorkContexts.WorkContextProperties;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;
using Xunit;

namespace MeldeZo.Tests;

public class DbConnectionStringManagerTests
{
    [Theory]
    [InlineData(SubSystemCode.Center, "center-db", "60")]
    [InlineData(SubSystemCode.Tenant, "tenant-db", "5")]
    [InlineData(SubSystemCode.Ops, "ops-db", "60")]
    public async Task Connection_string_of_the_subsystem_gets_the_runtime_parameters(SubSystemCode subSystem, string host, string idleLifetime)
    {
        var manager = CreateManager(subSystem);

        var (providerType, conStrBuilder) = await manager.GetDbConnectionStringAsync();
        var builder = (NpgsqlConnectionStringBuilder)conStrBuilder;

        Assert.Equal(InfraRdsType.PostgreSql, providerType);
        Assert.Equal(host, builder.Host);
        // Tenant sets Connection Idle Lifetime=5 and keeps it, while Center and Ops set none and
        // are expected to get 60.
        Assert.Equal(int.Parse(idleLifetime), builder.ConnectionIdleLifetime);
        Assert.EndsWith("/t7/", builder.ApplicationName);
    }

    [Fact]
    public async Task Subsystem_without_a_connection_string_fails()
    {
        // No key for Merchant exists under TenantConnectionStrings:7, so the manager is expected
        // to throw InvalidOperationException.
        await Assert.ThrowsAsync<InvalidOperationException>(() => CreateManager(SubSystemCode.Merchant).GetDbConnectionStringAsync());
    }

    private static DbConnectionStringManager CreateManager(SubSystemCode subSystem)
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["ConnectionStrings:Default"] = "Host=center-db;Database=center",
            ["TenantConnectionStrings:7:Tenant"] = "Host=tenant-db;Database=tenant;Connection Idle Lifetime=5",
            ["TenantConnectionStrings:7:Ops"] = "Host=ops-db;Database=ops"
        }).Build();
        var workContext = new DefaultWorkContext(null!);
        // TenantId 7 selects the "7" section of TenantConnectionStrings, and Ttid t7 is what the
        // application name must end with.
        workContext.SetTenant(new WorkContextTenantInfo { Ttid = "t7", TenantId = 7 });
        return new DbConnectionStringManager(configuration, workContext, new ConfigurationDbConectionStringProvider(configuration),
            new AppHostConfig { SubSystemName = subSystem }, new MemoryCache(new MemoryCacheOptions()), NullLogger<DbConnectionStringManager>.Instance);
    }
}
