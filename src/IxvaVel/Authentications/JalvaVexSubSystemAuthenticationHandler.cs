/*
 * Authenticates each request by resolving a session id into the shared work context and building a
 * claims ticket from it, then writes challenge replies as JSON envelopes. HandleAuthenticateAsync
 * first parses the Authorization header. Outside production it falls back to an access_token query
 * value and then an SSID cookie, each tried only while the context is still unauthenticated. Every
 * credential path ends in SetWorkContextIdentityBySsidAsync, so the work context's IsAuthenticated
 * is the shared state that decides which steps run and whether a ticket is built. Errors from the
 * attempts are collected and, when none succeeds, become the failure message that
 * HandleChallengeAsync maps to an API status code.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text.Encodings.Web;
using AgileLabs;
using AgileLabs.AspNet.WebApis;
using IxvaVel.Caching;
using AgileLabs.Json;
using AgileLabs.Sessions;
using AgileLabs.StatusCodes;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Net.Http.Headers;
using Newtonsoft.Json;
using IxvaVel.ComponetModels;
using IxvaVel.Security;
using IxvaVel.WorkContexts;
using IxvaVel.WorkContexts.WorkContextProperties;

namespace IxvaVel.Authentications;

public class JalvaVexSubSystemAuthenticationOptions  : AuthenticationSchemeOptions
{
    /// <summary>
    /// Scheme name used for the identity, the ticket and the WWW-Authenticate challenge header.
    /// </summary>
    public const string Scheme = "JalvaVexSubSystemAuth";
}

public class JalvaVexSubSystemAuthenticationHandler : AuthenticationHandler<JalvaVexSubSystemAuthenticationOptions>
{
    /// <summary>
    /// Header read by TrySetIdentityBySessionKey; its value must split into exactly two
    /// space-separated parts.
    /// </summary>
    private const string AuthorizationKey = "Authorization";
    /// <summary>
    /// Query parameter read by TryUseAccessToken, which runs only outside production.
    /// </summary>
    private const string AccessCode = "access_token";

    private readonly ILogger<JalvaVexSubSystemAuthenticationHandler> _logger;
    private readonly IHostEnvironment _hostEnvironment;

    public JalvaVexSubSystemAuthenticationHandler(IOptionsMonitor<JalvaVexSubSystemAuthenticationOptions> options,
        ILoggerFactory loggerFactory,
        UrlEncoder encoder,
        ILogger<JalvaVexSubSystemAuthenticationHandler> logger,
        IHostEnvironment hostEnvironment
    ) : base(options, loggerFactory, encoder)
    {
        _logger = logger;
        _hostEnvironment = hostEnvironment;
    }

    /// <summary>
    /// Every step checks IsAuthenticated instead of returning early, and any exception, including
    /// the AggregateException thrown below, is caught and turned into a Fail result whose message
    /// the challenge later reads.
    /// </summary>
    protected override async Task<AuthenticateResult> HandleAuthenticateAsync() //HandleAuthenticateAsync
    {
        try
        {
            // Collects failures from each credential attempt; a successful query or cookie attempt
            // clears them, so an earlier header error cannot fail an authenticated request.
            var exceptions = new List<Exception>();
            var claims = new List<Claim>();
            var workContext = Context.RequestServices.GetRequiredService<IWorkContextCoreSetter>();

            #region 1.尝试把认证信息写入到上下文

            // 所有的调用请求都需要验证,包含跳板机在调用Ttenant的情况

            #region 先尝试Header中的Authorization认证

            try
            {
                _logger.LogInformation("尝试Header中的Authorization认证");
                // A missing or malformed header throws here, so a request without the header
                // always leaves one recorded exception.
                await TrySetIdentityBySessionKey(workContext);
            }
            catch (Exception ex)
            {
                exceptions.Add(ex);
            }

            #endregion

            #region 在测试环境中可以直接使用地址栏中的access_token认真

            // The query and cookie fallbacks run only outside production; in production the header
            // is the only way to authenticate.
            if (_hostEnvironment.IsProduction() == false)
            {
                if (workContext.Identity.IsAuthenticated is false)
                {
                    // 尝试Query中的AccessCode认证
                    try
                    {
                        _logger.LogInformation("尝试Query中的AccessCode认证");
                        await TryUseAccessToken(workContext);
                        // 只有认证成功才清除之前的异常, 未提供凭据时保留Header的认证错误
                        if (workContext.Identity.IsAuthenticated) exceptions.Clear();
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(ex);
                    }
                }

                #region 尝试Cookie中的SSID认证

                if (workContext.Identity.IsAuthenticated is false)
                {
                    try
                    {
                        _logger.LogInformation("尝试Cookie中的SSID认证");
                        await TryUseCookie(workContext);
                        if (workContext.Identity.IsAuthenticated) exceptions.Clear();
                    }
                    catch (Exception ex)
                    {
                        exceptions.Add(ex);
                    }
                }

                #endregion
            }

            #endregion
            #endregion

            #region 2.如果认真失败就执行失败的处理流程
            // 进入这里说明认证没成功
            if (workContext.Identity.IsAuthenticated is false && exceptions.Any() )
            {
                // Wraps every recorded failure; the outer catch turns it into a Fail result that
                // carries their text to HandleChallengeAsync.
                throw new AggregateException(exceptions);
            }
            // 到这里,说明上下文中已经被设置好身份了,可以往下走了
            #endregion

            #region 3.如果认证成功就构造认真票据
            if (workContext.Identity.IsAuthenticated)
            {
                // Loads the device session for the ssid resolved above; it supplies the account
                // type, session key and tenant ids used for the claims and the context.
                var sessionInfo = await Context.RequestServices.GetRequiredService<LoginSessionCacheService>()
                .GetDeviceSessionAsync(workContext.Identity.Ssid);

            // 进入这里说明认证成功了

            // 把必要的数据需写入到Claims中, 后需有使用: value只允许有一个字符串的元素数(含中文, 模双个数),且长度不能超过256,否则验证成功后 Claims会无值
            // 账户类型:使用哪个令牌
            claims.Add(new Claim("atype",sessionInfo.AccountType.ToString()));
            claims.Add(new Claim(ClaimTypes.Name, workContext.Identity.Name ?? string.Empty)); // 用户名
            // Read by key from the work context items; uid is stored as its decimal string.
            claims.Add(new Claim("uid", workContext.GetItemValue<long>("uid").ToString()));
            claims.Add(new Claim("uname", workContext.GetItemValue<string>("uname")));
            // The ssid claim takes the session's own key, not the raw credential text.
            claims.Add(new Claim("ssid", sessionInfo.SessionKey));

            
            // 身份信息
            var identity = new MeldeZoIdentity(claims, JalvaVexSubSystemAuthenticationOptions.Scheme);
            // 用户及角色
            var principal = new ClaimsPrincipal(identity);
            // 票证:包含用户信息&认证方式
            var ticket = new AuthenticationTicket(principal, JalvaVexSubSystemAuthenticationOptions.Scheme);
            

            // Pushes the account type and, for tenants, the tenant ids into the request's work
            // context, so later code can use them without reading claims.
            var setter = Context.RequestServices.GetRequiredService<IWorkContextSetter>();
            setter.AccountType = sessionInfo.AccountType;
            // Only Tenant accounts get tenant info set; Administrator and every other type leave
            // the tenant unset.
            switch (identity.AccountType)
            {
                case AccountType.Administrator:
                {
                    break;
                }
                case AccountType.Tenant:
                {
                    setter.SetTenant(new WorkContextTenantInfo
                    {
                        Ttid = sessionInfo.Ttid,
                        TenantId = sessionInfo.TenantId
                    });
                    break;
                }
                default:
                {
                    break;
                }
            }

                return AuthenticateResult.Success(ticket);
            }
            #endregion

            // Reached when nothing authenticated and no exception was recorded, for example a
            // header "Jwt <token>" whose payload has no ssid claim, or a recognised type that
            // matches neither case.
            return AuthenticateResult.Fail("Handle Authenticate Fail");
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "Authenticate Handler Error");
            // This message becomes authenticateResult.Failure.Message in HandleChallengeAsync,
            // which maps it to an API code.
            return AuthenticateResult.Fail(exception.FullMessage());
        }
        finally
        {
            await Task.CompletedTask;
        }
    }

    #region 0 - 2120 内部调用方式

    // Header: Authorization: Type Ssid  - 这个方式是为了兼容跳板机往后端传送Ssid的方式.


    /// <summary>
    /// 使用ssid直接登陆:类似suid
    /// </summary>
    /// <param name="workContext"></param>
    /// <returns></returns>
    private async Task TrySetIdentityBySessionKey(IWorkContextCoreSetter workContext)
    {
        // Request Header 示例:
        // Authorization: Ssid {ssid} 或 Authorization: Jwt {token}
        var authorizationValue = Context.Request.Headers.ContainsKey(AuthorizationKey)
            ? Context.Request.Headers[AuthorizationKey].ToString()
            : null;
        // Example: "Ssid abc123" splits into ["Ssid", "abc123"]. A missing header gives null and
        // "Jwt a b" gives three parts, and both are rejected below.
        var arrs = authorizationValue?.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (arrs is not { Length: 2 })
        {
            throw new Exception($"Request Header:{AuthorizationKey}的值不合法,解析到的原始值:[{authorizationValue}]");
        }

        // Enum.TryParse with this overload is case-sensitive, so "Ssid" is accepted and "ssid" is
        // rejected.
        if (!Enum.TryParse<AuthenticationUserTypes>(arrs[0], out var authenticationUserTypes))
        {
            throw new Exception($"无法识别的认证类型: [{authorizationValue}]");
        }

        var authenticationText = arrs[1];
        switch (authenticationUserTypes)
        {
            case AuthenticationUserTypes.Ssid:
            {
                await workContext.SetWorkContextIdentityBySsidAsync(authenticationText);
                break;
            }

            case AuthenticationUserTypes.Jwt:
            {
                //JWT 
                var jwtSecurityTokenHandler = new JwtSecurityTokenHandler();
                // The payload is read for its ssid claim, which is then resolved like a plain
                // ssid. A readable JWT without that claim leaves the identity unset without
                // throwing, and two ssid claims make SingleOrDefault throw.
                if (jwtSecurityTokenHandler.CanReadToken(authenticationText))
                {
                    var ssidValue = jwtSecurityTokenHandler.ReadJwtToken(authenticationText).Claims
                        .SingleOrDefault(x => x.Type == "ssid")?.Value;

                    if (ssidValue.IsNotNullOrWhitespace())
                    {
                        await workContext.SetWorkContextIdentityBySsidAsync(ssidValue);
                    }
                }
                else
                {
                    //试着当做Ssid使用
                    await workContext.SetWorkContextIdentityBySsidAsync(authenticationText);
                }

                break;
            }
            default:
                break;
        }
    }

    #endregion

    #region 2121 - 4120 调试测试方式

    //http://localhost/abc?access_token=xxx

    /// <summary>
    /// 尝试AccessToken的认真方式
    /// </summary>
    /// <exception cref="Exception"></exception>
    private async Task TryUseAccessToken(IWorkContextCoreSetter workContext)
    {
        // An absent or blank access_token does nothing and throws nothing, so the recorded header
        // error stays in place.
        var uriQueryValue = Context.Request.Query.ContainsKey(AccessCode)
            ? Context.Request.Query[AccessCode].ToString()
            : null;
        if (uriQueryValue.IsNotNullOrWhitespace())
        {
            //JWT 
            var jwtSecurityTokenHandler = new JwtSecurityTokenHandler();
            if (jwtSecurityTokenHandler.CanReadToken(uriQueryValue))
            {
                var ssidValue = jwtSecurityTokenHandler.ReadJwtToken(uriQueryValue).Claims
                    .SingleOrDefault(x => x.Type == "ssid")?.Value;

                if (ssidValue.IsNotNullOrWhitespace())
                {
                    await workContext.SetWorkContextIdentityBySsidAsync(ssidValue);
                }
                else
                {
                    // Unlike the header path, a readable token without an ssid claim throws here,
                    // and the failure is recorded.
                    throw new Exception("AccessCode解析失败");
                }
            }
            else
            {
                //试着当做SSID使用
                await workContext.SetWorkContextIdentityBySsidAsync(uriQueryValue);
            }
        }
    }

    #endregion

    #region 4121 - 9999 标准浏览器方式

    //Standard Web Api Request
    private async Task TryUseCookie(IWorkContextCoreSetter workContext)
    {
        var cookieDic = Context.Request.Cookies;
        string? cookieSsidValue = cookieDic.ContainsKey("SSID") ? cookieDic["SSID"].ToString() : null;

        // A missing or blank SSID cookie leaves the context unauthenticated and adds no error.
        if (cookieSsidValue.IsNotNullOrWhitespace())
        {
            await workContext.SetWorkContextIdentityBySsidAsync(cookieSsidValue);
        }
    }

    #endregion

    #region 3.认证失败的事件处理

    /// <summary>
    /// Writes the challenge as a JSON envelope in the body; the outcome travels in the envelope's
    /// Code field rather than in the HTTP status.
    /// </summary>
    protected override async Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        var serviceProvider = Context.RequestServices;
        ILogger logger = serviceProvider.GetRequiredService<ILoggerFactory>().CreateLogger("Jwt Authentication OnChallenge");

        // OnStarting runs just before the headers are sent, so these values override any status or
        // content type set earlier. The HTTP status becomes ApiStatusCode.Success's value.
        Context.Response.OnStarting(async (state) =>
        {
            var httpContext = (HttpContext)state;
            httpContext.Response.Headers.Append(HeaderNames.WWWAuthenticate, JalvaVexSubSystemAuthenticationOptions.Scheme);
            httpContext.Response.StatusCode = (int)ApiStatusCode.Success;
            httpContext.Response.ContentType = "application/json; charset=utf-8";
            await Task.CompletedTask;
        }, Context);

        // 关键点: 只有当(1.使用原生定制好的) ControllerBase调用函数:Forbid 的时候 Properties中才会有数据,不然Properties永远是空的, Forbid方法
        var authenticateResult = await HandleAuthenticateOnceSafeAsync();
        var sessionService = serviceProvider.GetRequiredService<IRequestSession>();
        if (authenticateResult.Failure != null)
        {
            var exception = authenticateResult.Failure;

            // 访问接口需要授权
            var msg = new EnvelopMessage<object>(new
            {
                exception.Message,
                exception.InnerException,
                exception.StackTrace
            })
            {
                Tid = sessionService.Tid
            };
            var failureMessage = authenticateResult.Failure.Message;
            // Exact failure strings map to fixed codes; any other message falls through to the
            // prefix checks in default.
            switch (failureMessage)
            {
                case "token_not_exists":
                {
                    msg.Code = (int)ApiStatusCode.Unauthorized;
                    msg.ErrMsg = "Token不存在";
                    break;
                }

                case "token_banned":
                {
                    msg.Code = (int)ApiStatusCode.Banned;
                    msg.ErrMsg = "Token已被另一个Token踢出去";
                    break;
                }

                case "authorization_fail":
                {
                    msg.Code = (int)ApiStatusCode.InsufficientAuthorityToAccessInterface;
                    msg.ErrMsg = "无接口访问权限";
                    break;
                }

                case "auth_ignore_for_current_interface":
                {
                    msg.Code = (int)ApiStatusCode.InsufficientAuthorityToAccessInterfaceForNow;
                    msg.ErrMsg = "无接口访问权限";
                    break;
                }

                default:
                {
                    // Messages starting with IDX10223 map to the expired-token code. Other IDX
                    // messages report their first eight characters, so "IDX12345: text" gives
                    // "IDX12345".
                    if (failureMessage.StartsWith("IDX10223"))
                    {
                        msg.Code = (int)ApiStatusCode.TokenExpiredOrNotEffective;
                        msg.ErrMsg = "Token过期, 请重新登录";
                    }
                    // 存在但异常的
                    else if (failureMessage.StartsWith("IDX"))
                    {
                        msg.Code = (int)ApiStatusCode.TokenExceptionUnclear;
                        msg.ErrMsg = $"不明确的Token问题, 代码{failureMessage.Substring(0, 8)}";
                    }
                    else if (failureMessage.IsNullOrWhitespace() == false)
                    {
                        msg.Code = (int)ApiStatusCode.ExceptionUnclear;
                        msg.ErrMsg = $"不明确的Token问题, 错误信息:{failureMessage}";
                    }
                    break;
                }
            }

            // If no case above set Msg, it is filled with the suggestion hint for whatever Code
            // was chosen.
            if (msg.Msg.IsNullOrWhitespace())
            {
                msg.Msg = StatusCodeExtensions.GetSuggestionHint((ApiStatusCode)msg.Code);
            }

            if (exception != null)
                logger.LogInformation(exception, exception.FullMessage());
            await Context.Response.WriteAsync(JsonConvert.SerializeObject(msg, JsonNetSerializerSettings.Instance));
        }
        else
        {
            // Reached when the cached result carries no failure, such as success or no result;
            // replies with a fixed Unauthorized envelope and empty data.
            var msg = new EnvelopMessage<object>
            {
                Tid = sessionService.Tid,
                Code = (int)ApiStatusCode.Unauthorized,
                ErrMsg = "Token不存在",
                Data = new { }
            };
            // 认证未通过
            await Context.Response.WriteAsync(JsonConvert.SerializeObject(msg, JsonNetSerializerSettings.Instance));
        }
    }

    /// <summary>
    /// Only logs, then uses the base handler's forbidden response, which sets status 403.
    /// </summary>
    protected override Task HandleForbiddenAsync(AuthenticationProperties properties)
    {
        _logger.LogWarning("HandleForbiddenAsync");
        return base.HandleForbiddenAsync(properties);
    }

    #endregion
}
