/*
 * Write side of the work context: account type, tenant and, through the core setter, identity.
 */
using AgileLabs;
using IxvaVel.ComponetModels;
using IxvaVel.WorkContexts.WorkContextProperties;

namespace IxvaVel.WorkContexts;

public interface IWorkContextSetter : IWorkContextCoreSetter
{
    AccountType AccountType { get; set; }

    void SetTenant(WorkContextTenantInfo tenant);
}
