namespace IxvaVel.Authentications.Models;

/// <summary>
/// Reads sessions and accounts from the login service's database.
/// </summary>
public interface IDeviceSessionGetService
{
    Task<SessionInfo> GetDeviceSessionAsync(string ssid);

    Task<AccountInfo> GetAccountAsync(long accountId);
}
