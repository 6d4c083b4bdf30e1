using IxvaVel.ComponetModels;

namespace IxvaVel;

/// <summary>
/// Who this host is: the brand and the subsystem it serves, read from the "AppHostConfig" settings.
/// </summary>
public interface IAppHostConfig
{
    string BrandName { get; }

    SubSystemCode SubSystemName { get; }
}

public class AppHostConfig : IAppHostConfig
{
    public string BrandName { get; set; } = string.Empty;

    public SubSystemCode SubSystemName { get; set; }
}
