using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using AgileLabs;
using AgileLabs.AgileLabContexts;
using AgileLabs.WorkContexts.WorkContextProperties;
using IxvaVel.Authentications;
using Newtonsoft.Json.Linq;
using Xunit;

namespace MeldeZo.Tests;

/// <summary>
/// Tests of one xUnit collection share the DevelopmentHost fixture and do not run in parallel.
/// </summary>
[Collection(nameof(DevelopmentHost))]
public class AuthenticationTests
{
    private readonly DevelopmentHost _host;

    public AuthenticationTests(DevelopmentHost host)
    {
        _host = host;
    }

    /// <summary>
    /// A token with no signing credentials, carrying only the "ssid" claim.
    /// </summary>
    private static string Jwt(string ssid) => new JwtSecurityTokenHandler().WriteToken(new JwtSecurityToken(claims: new[] { new Claim("ssid", ssid) }));

    [Theory]
    [InlineData("Ssid")]
    [InlineData("Jwt")]
    public async Task Rpc_call_with_session_header_returns_the_account(string scheme)
    {
        // The session ends an hour from now, so it stays valid for the whole test.
        var (ssid, accountId) = await _host.CreateSessionAsync(DateTime.Now.AddHours(1));

        // Service and method names in lower case still match; the body holds the single argument.
        var envelope = await _host.SendAsync(HttpMethod.Post, "/rpc/loginsessioncacheservice/GetAccountAsync", $"{scheme} {(scheme == "Jwt" ? Jwt(ssid) : ssid)}", $"[{accountId}]");

        Assert.Equal(200, (int)envelope["code"]!);
        Assert.Equal(accountId, (long)envelope["data"]!["accountId"]!);
        Assert.Equal($"user{accountId}", (string?)envelope["data"]!["userName"]);
    }

    [Theory]
    [InlineData("/rpc/NoSuchService/GetAccountAsync", "未找到服务")]
    [InlineData("/rpc/LoginSessionCacheService/NoSuchMethod", "没有1个参数的方法")]
    public async Task Rpc_call_to_unknown_service_or_method_is_an_error_envelope(string url, string error)
    {
        var (ssid, _) = await _host.CreateSessionAsync(DateTime.Now.AddHours(1));

        // The body "[1]" has one argument, so the missing-method message speaks of 1 parameter.
        var envelope = await _host.SendAsync(HttpMethod.Post, url, $"Ssid {ssid}", "[1]");

        Assert.Equal(500, (int)envelope["code"]!);
        Assert.Contains(error, (string?)envelope["errMsg"]);
    }

    /// <summary>
    /// An Administrator expects tenantId 0, the default of WorkContextTenantInfo.TenantId.
    /// </summary>
    [Theory]
    [InlineData("Tenant", "7")]
    [InlineData("Administrator", "0")]
    public async Task Signed_in_action_sees_identity_items_claims_and_tenant(string accountType, string tenantId)
    {
        var (ssid, accountId) = await _host.CreateSessionAsync(DateTime.Now.AddHours(1), accountType);

        var data = (await _host.SendAsync(HttpMethod.Get, "/test/whoami", $"Ssid {ssid}"))["data"]!;

        Assert.Equal(accountId, (long)data["accountId"]!);
        Assert.Equal(accountId, (long)data["loginAccount"]!["accountId"]!);
        Assert.Equal(accountId, (long)data["memCacheAccount"]!["accountId"]!);
        Assert.Equal($"user{accountId}", (string?)data["uname"]);
        Assert.Equal(ssid, (string?)data["ssid"]);
        // The account type comes back by name, e.g. "Tenant", not 2.
        Assert.Equal(accountType, (string?)data["accountType"]);
        Assert.Equal(accountId.ToString(), (string?)data["claims"]!["uid"]);
        Assert.Equal(accountType, (string?)data["claims"]!["atype"]);
        Assert.Equal(tenantId, (string?)data["tenant"]!["tenantId"]);
    }

    [Fact]
    public async Task Outside_production_access_token_and_cookie_sign_in()
    {
        var (ssid, accountId) = await _host.CreateSessionAsync(DateTime.Now.AddHours(1));

        // Passes a JWT in access_token; the production test below passes the raw ssid, and neither
        // form signs in there.
        var byToken = await _host.SendAsync(HttpMethod.Get, $"/test/whoami?access_token={Jwt(ssid)}");
        var byCookie = await _host.SendAsync(HttpMethod.Get, "/test/whoami", cookie: $"SSID={ssid}");

        Assert.Equal(accountId, (long)byToken["data"]!["accountId"]!);
        Assert.Equal(accountId, (long)byCookie["data"]!["accountId"]!);
    }

    [Fact]
    public void Account_id_of_a_context_that_is_not_signed_in_throws()
    {
        using var scope = Context.CreateScopeWithWorkContext();

        // Assert.Throws needs the exact type Exception, not a subclass.
        Assert.Equal("未认证", Assert.Throws<Exception>(() => scope.WorkContext.GetAccountId()).Message);
    }

    [Fact]
    public async Task Mem_cache_forgets_a_failed_session_lookup_after_a_second()
    {
        // A fresh ssid that no session has yet, so the first lookup fails.
        var ssid = Guid.NewGuid().ToString("N");
        using var scope = Context.CreateScopeWithWorkContext();
        ((IWorkContextCoreSetter)scope.WorkContext).SetIdentity(new WorkContextIdentityInfo { Ssid = ssid });

        await Assert.ThrowsAsync<Exception>(() => scope.WorkContext.GetLoginUserFromMemCache());
        var (_, accountId) = await _host.CreateSessionAsync(DateTime.Now.AddHours(1), ssid: ssid);
        // Waits 1.5 s, longer than the one second a failed lookup is remembered.
        await Task.Delay(1500);

        Assert.Equal(accountId, (await scope.WorkContext.GetLoginUserFromMemCache()).AccountId);
    }
}

/// <summary>
/// Runs on ProductionHost, where sessions are checked strictly.
/// </summary>
[Collection(nameof(ProductionHost))]
public class ChallengeTests
{
    private readonly ProductionHost _host;

    public ChallengeTests(ProductionHost host)
    {
        _host = host;
    }

    /// <summary>
    /// A null authorization sends no header; "expired" is replaced below by a session that ended a
    /// minute ago.
    /// </summary>
    [Theory]
    [InlineData(null, "Authorization的值不合法")]
    [InlineData("Ssid no-such-session", "未在缓存中找到")]
    [InlineData("expired", "已过期")]
    [InlineData("Bearer abc", "无法识别的认证类型")]
    public async Task Without_a_valid_session_the_endpoint_is_not_run_and_the_challenge_envelope_answers(string? authorization, string error)
    {
        if (authorization == "expired")
        {
            authorization = $"Ssid {(await _host.CreateSessionAsync(DateTime.Now.AddMinutes(-1))).Ssid}";
        }

        var envelope = await _host.SendAsync(HttpMethod.Post, "/rpc/LoginSessionCacheService/GetAccountAsync", authorization, "[1]");

        // The challenge answers with the same envelope as a failed call, code 500, with data an
        // object.
        Assert.Equal(500, (int)envelope["code"]!);
        Assert.Contains(error, (string?)envelope["errMsg"]);
        Assert.Equal(JTokenType.Object, envelope["data"]!.Type);
    }

    [Fact]
    public async Task In_production_access_token_and_cookie_do_not_sign_in()
    {
        var (ssid, _) = await _host.CreateSessionAsync(DateTime.Now.AddHours(1));

        var byToken = await _host.SendAsync(HttpMethod.Get, $"/test/whoami?access_token={ssid}");
        var byCookie = await _host.SendAsync(HttpMethod.Get, "/test/whoami", cookie: $"SSID={ssid}");

        Assert.Equal(500, (int)byToken["code"]!);
        Assert.Equal(500, (int)byCookie["code"]!);
    }
}
