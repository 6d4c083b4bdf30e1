/*
 * Tenant of a work context; TenantId stays 0 until a tenant is set.
 */
namespace IxvaVel.WorkContexts.WorkContextProperties;

public class WorkContextTenantInfo
{
    public string? Ttid { get; set; }

    public long TenantId { get; set; }
}
