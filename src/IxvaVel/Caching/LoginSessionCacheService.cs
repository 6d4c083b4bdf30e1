using IxvaVel.Authentications.Models;
using Newtonsoft.Json;
using StackExchange.Redis;

namespace IxvaVel.Caching;

/// <summary>
/// The sessions and accounts that the login service writes to Redis as JSON, under
/// "loginsession:{ssid}" and "loginaccount:{accountId}".
/// </summary>
public class LoginSessionCacheService
{
    private readonly IConnectionMultiplexer _connectionMultiplexer;

    public LoginSessionCacheService(IConnectionMultiplexer connectionMultiplexer)
    {
        _connectionMultiplexer = connectionMultiplexer;
    }

    /// <summary>
    /// Null when there is no such session.
    /// </summary>
    public Task<SessionInfo?> GetDeviceSessionAsync(string ssid) => GetAsync<SessionInfo>($"loginsession:{ssid}");

    /// <summary>
    /// Null when there is no such account.
    /// </summary>
    public Task<AccountInfo?> GetAccountAsync(long accountId) => GetAsync<AccountInfo>($"loginaccount:{accountId}");

    private async Task<T?> GetAsync<T>(string key)
    {
        var value = await _connectionMultiplexer.GetDatabase().StringGetAsync(key);
        return value.IsNullOrEmpty ? default : JsonConvert.DeserializeObject<T>(value.ToString());
    }
}
