// Stand-in for the outside AgileLabs framework: its security options; nothing in this host reads
// them beyond the registration.
using Microsoft.Extensions.DependencyInjection;

namespace AgileLabs.Securities
{
    public class SecurityOptions
    {
        public string? EncryptionKey { get; set; }
    }

    public static class SecurityServiceCollectionExtensions
    {
        public static IServiceCollection AddNiusysSecurity(this IServiceCollection services, Action<SecurityOptions> configure)
        {
            return services.Configure(configure);
        }
    }
}
