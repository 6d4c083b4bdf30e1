using IxvaVel.ComponetModels;

namespace IxvaVel.Authentications.Models;

/// <summary>
/// One login session of a device, as the login service caches it.
/// </summary>
public class SessionInfo
{
    public string SessionKey { get; set; } = string.Empty;

    public long AccountId { get; set; }

    public AccountType AccountType { get; set; }

    public string? Ttid { get; set; }

    public long TenantId { get; set; }

    /// <summary>
    /// Local time.
    /// </summary>
    public DateTime ExpireTime { get; set; }
}
