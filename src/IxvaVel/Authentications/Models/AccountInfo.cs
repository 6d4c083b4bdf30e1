namespace IxvaVel.Authentications.Models;

/// <summary>
/// The signed-in account, as the login service caches it.
/// </summary>
public class AccountInfo
{
    public long AccountId { get; set; }

    public string? UserName { get; set; }
}
