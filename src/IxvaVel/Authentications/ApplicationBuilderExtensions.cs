/*
 * Registers JalvaVexSubSystemAuthenticationHandler as an ASP.NET Core authentication scheme on an
 * AuthenticationBuilder. The short overload uses JalvaVexSubSystemAuthenticationOptions.Scheme as
 * the default scheme name and passes a null display name to the full overload. The full overload
 * applies the configure action to the named options for that scheme and then adds the scheme.
 */
namespace IxvaVel.Authentications
{
    using System;
    using System.Diagnostics.Contracts;
    using System.IdentityModel.Tokens.Jwt;
    using System.Security.Claims;
    using System.Text.Encodings.Web;
    using AgileLabs;
    using AgileLabs.WorkContexts;
    using Microsoft.AspNetCore.Authentication;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Options;
    using Newtonsoft.Json.Linq;
    using IxvaVel.Authentications;
    using IxvaVel.Caching;

    public static class ApplicationBuilderExtensions
    {
        #region Simple methods to add the scheme
        #nullable disable
        public static AuthenticationBuilder SubsystemAuthentication(this AuthenticationBuilder builder, string authenticationScheme = JalvaVexSubSystemAuthenticationOptions.Scheme, Action<JalvaVexSubSystemAuthenticationOptions> configureOptions = null) => SubsystemAuthentication(builder, authenticationScheme, null, configureOptions);
        public static AuthenticationBuilder SubsystemAuthentication(this AuthenticationBuilder builder, string authenticationScheme, string displayName, Action<JalvaVexSubSystemAuthenticationOptions> configureOptions)
        {
            if (configureOptions == null)
            {
                // A null action becomes a no-op, so both registrations below always receive a
                // delegate.
                configureOptions = o => { };
            }

            // Options are named by the scheme name, so several schemes that use this handler can
            // each keep their own settings.
            builder.Services.Configure(authenticationScheme, configureOptions);
            return builder.AddScheme<JalvaVexSubSystemAuthenticationOptions, JalvaVexSubSystemAuthenticationHandler>(authenticationScheme, displayName, configureOptions);
        }
        #nullable restore
        #endregion
    }
}
