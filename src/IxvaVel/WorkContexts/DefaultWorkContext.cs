/*
 * Per-scope holder of the identity, tenant, account type and free-form items. It is created by
 * DefaultWorkContextFactory and filled through IWorkContextSetter.
 */
using AgileLabs.WorkContexts.WorkContextProperties;
using IxvaVel.ComponetModels;
using IxvaVel.WorkContexts.WorkContextProperties;

namespace IxvaVel.WorkContexts;

/// <summary>
/// The work context of one request or scope.
/// </summary>
public class DefaultWorkContext : IWorkContext, IWorkContextSetter
{
    public DefaultWorkContext(IServiceProvider serviceProvider)
    {
        ServiceProvider = serviceProvider;
    }

    public IServiceProvider ServiceProvider { get; }

    /// <summary>
    /// Starts as an empty identity, so readers get an object before SetIdentity runs.
    /// </summary>
    public WorkContextIdentityInfo Identity { get; private set; } = new WorkContextIdentityInfo();

    public IDictionary<object, object> Items { get; } = new Dictionary<object, object>();

    /// <summary>
    /// Likewise empty until SetTenant replaces the whole object.
    /// </summary>
    public WorkContextTenantInfo Tenant { get; private set; } = new WorkContextTenantInfo();

    public AccountType AccountType { get; set; }

    public void SetIdentity(WorkContextIdentityInfo identity)
    {
        Identity = identity;
    }

    public void SetTenant(WorkContextTenantInfo tenant)
    {
        Tenant = tenant;
    }
}
