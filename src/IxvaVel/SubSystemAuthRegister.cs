/*
 * Registers the security services with an encryption key and makes the subsystem authentication
 * scheme the default for authentication, sign-in, challenge and the general fallback. The handler
 * is then added under that same scheme name.
 */
using AgileLabs.WebApp.Hosting;
using Microsoft.AspNetCore.Authentication;
using IxvaVel.Authentications;
using Microsoft.Extensions.DependencyInjection;
using AgileLabs.Securities;
using AgileLabs;

namespace IxvaVel
{
    public class SubSystemAuthRegister : IServiceRegister , IApplicationConfigOrder
    {
        public int Order => 1;
        public void ConfigureServices(IServiceCollection services, AppBuildContext buildContext)
        {
            services.AddNiusysSecurity(options =>
            {
                options.EncryptionKey = "<ENCRYPTION_KEY>";
            });

            services.AddAuthentication(options =>
            {
                options.DefaultAuthenticateScheme = JalvaVexSubSystemAuthenticationOptions.Scheme;
                options.DefaultScheme = JalvaVexSubSystemAuthenticationOptions.Scheme;
                options.DefaultSignInScheme = JalvaVexSubSystemAuthenticationOptions.Scheme;
                options.DefaultChallengeScheme = JalvaVexSubSystemAuthenticationOptions.Scheme;
            })
            .SubsystemAuthentication(JalvaVexSubSystemAuthenticationOptions.Scheme);
        }
    }
}
