using IxvaVel.ComponetModels;

namespace IxvaVel.DbUtils;

/// <summary>
/// Connection strings of the tenants' databases.
/// </summary>
public interface IDbConectionStringProvider
{
    Task<string?> GetTenantConnectionString(long tenantId);

    Task<string?> GetTenantSubSystemConnectionString(long tenantId, SubSystemCode subSystemCode);
}
