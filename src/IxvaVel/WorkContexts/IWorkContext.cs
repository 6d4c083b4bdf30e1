using AgileLabs;
using IxvaVel.WorkContexts.WorkContextProperties;

namespace IxvaVel.WorkContexts;

public interface IWorkContext : IWorkContextCore
{
    /// <summary>
    /// Never null; empty until a tenant account signs in.
    /// </summary>
    WorkContextTenantInfo Tenant { get; }
}
