/*
 * Reads this host's settings from the build context's configuration. MapApiDocs uses the
 * lower-case subsystem name to build its API-document routes.
 */
using AgileLabs.WebApp.Hosting;
using IxvaVel.ComponetModels;
using Microsoft.Extensions.Configuration;

namespace IxvaVel;

public static class AppHostConfigExtensions
{
    public static IAppHostConfig GetAppHostConfig(this AppBuildContext buildContext)
    {
        // A missing section gives an empty AppHostConfig instead of null.
        return buildContext.Configuration.GetSection("AppHostConfig").Get<AppHostConfig>() ?? new AppHostConfig();
    }

    /// <summary>
    /// The "RequestBasePath" setting, "/" when it is not set.
    /// </summary>
    public static string GetRequestBasePath(this AppBuildContext buildContext)
    {
        return buildContext.Configuration["RequestBasePath"] ?? "/";
    }

    public static string GetLownerName(this SubSystemCode subSystemCode)
    {
        return subSystemCode.ToString().ToLower();
    }
}
