using IxvaVel.ComponetModels;
using Microsoft.Extensions.Configuration;

namespace IxvaVel.DbUtils;

/// <summary>
/// Reads "TenantConnectionStrings:{tenantId}:{subsystem}" from the settings; the tenant's own
/// database is its "Tenant" entry. Null when the entry is missing.
/// </summary>
public class ConfigurationDbConectionStringProvider : IDbConectionStringProvider
{
    private readonly IConfiguration _configuration;

    public ConfigurationDbConectionStringProvider(IConfiguration configuration)
    {
        _configuration = configuration;
    }

    public Task<string?> GetTenantConnectionString(long tenantId) => GetTenantSubSystemConnectionString(tenantId, SubSystemCode.Tenant);

    public Task<string?> GetTenantSubSystemConnectionString(long tenantId, SubSystemCode subSystemCode)
    {
        return Task.FromResult(_configuration[$"TenantConnectionStrings:{tenantId}:{subSystemCode}"]);
    }
}
