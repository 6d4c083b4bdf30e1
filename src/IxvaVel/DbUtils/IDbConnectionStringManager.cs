using System.Data.Common;
using IxvaVel.ComponetModels;

namespace IxvaVel.DbUtils;

/// <summary>
/// The database connection of the current subsystem and tenant.
/// </summary>
public interface IDbConnectionStringManager
{
    Task<(InfraRdsType providerType, DbConnectionStringBuilder conStrBuilder)> GetDbConnectionStringAsync();
}
