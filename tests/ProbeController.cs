/*
 * Exposes two test endpoints under the "test" route. One returns what the request pipeline
 * attached to the current caller: account data, request items, claims, identity type and tenant.
 * The other always throws an ApiException with code "4001".
 */
using AgileLabs.AspNet.WebApis.Exceptions;
using IxvaVel.AspNet;
using IxvaVel.Authentications;
using IxvaVel.Security;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;

namespace MeldeZo.Tests;

/// <summary>
/// A controller of a module, found by the host like its own: shows what the pipeline gives an action.
/// </summary>
[ApiController]
[Route("test")]
public class ProbeController : MeldeZoControllerBase
{
    [HttpGet("whoami")]
    public async Task<object> WhoAmI()
    {
        // ToDictionary throws if two claims share a type, and the cast throws if User.Identity is
        // not a MeldeZoIdentity.
        return new
        {
            AccountId = WorkContext.GetAccountId(),
            LoginAccount = WorkContext.GetLoginAccount(),
            MemCacheAccount = await WorkContext.GetLoginUserFromMemCache(),
            Uname = WorkContext.GetItemValue<string>("uname"),
            Ssid = WorkContext.GetItemValue<string>("ssid"),
            Claims = User.Claims.ToDictionary(claim => claim.Type, claim => claim.Value),
            AccountType = ((MeldeZoIdentity)User.Identity!).AccountType.ToString(),
            WorkContext.Tenant
        };
    }

    /// <summary>
    /// Anonymous callers can reach this action, and it never returns a value.
    /// </summary>
    [AllowAnonymous]
    [HttpGet("fail")]
    public object Fail() => throw new ApiException("4001", "probe failure");
}
