using IxvaVel.Buses.Settings;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace IxvaVel.Buses;

/// <summary>
/// The publish pool for business messages on the default exchange, living as long as the host.
/// </summary>
public class DefaultBizMessagePublishPool
{
    public DefaultBizMessagePublishPool(string name, DefaultMessageConnectionSetting connectionSetting, ILogger<DefaultBizMessagePublishPool> logger, IHostApplicationLifetime hostApplicationLifetime)
    {
        Name = name;
        ConnectionSetting = connectionSetting;
    }

    public string Name { get; }

    public DefaultMessageConnectionSetting ConnectionSetting { get; }
}
