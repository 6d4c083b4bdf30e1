/*
 * Resolves the signed-in account for a work context from a session id (ssid) and exposes it to
 * callers. SetWorkContextIdentityBySsidAsync looks up the session and its account through
 * LoginSessionCacheService. SetWorkContextIdentity then writes an authenticated identity and the
 * account into the context's Items. GetLoginAccount and GetAccountId read those values back.
 * GetLoginUserFromMemCache runs the same lookup through an IMemoryCache entry for each ssid.
 * Lookups throw when the session is absent or expired, or when its account is not found.
 */
namespace IxvaVel.Authentications
{
    using System;
    using System.Threading;
    using System.Threading.Tasks;
    using AgileLabs;
    using AgileLabs.WorkContexts;
    using AgileLabs.WorkContexts.Extensions;
    using AgileLabs.WorkContexts.WorkContextProperties;
    using Microsoft.Extensions.Caching.Memory;
    using Microsoft.Extensions.DependencyInjection;
    using Microsoft.Extensions.Logging;
    using Microsoft.Extensions.Primitives;
    using IxvaVel.Authentications.Models;
    using IxvaVel.Caching;

    public static class StandardLibWorkContextExtensions
    {
        public static async Task<AccountInfo> GetLoginUserFromMemCache<TWorkContxtInterface>(this TWorkContxtInterface workContext) where TWorkContxtInterface: IWorkContextCore
        {
            // A null workContext makes the left side null, and null != false is true, so a missing
            // context returns null, as does an empty ssid, and the cache is never touched.
            if(workContext?.Identity.Ssid.IsNullOrEmpty() != false)
            {
                return null;
            }
            
            var ssid = workContext.Identity.Ssid;
            // The cached value is the lookup Task itself, so awaiting it rethrows the lookup's
            // exception when the session or account was not found.
            return await GetUserBySsidFromMemoryCacheAsync(workContext.ServiceProvider, ssid);
        }
        

        public static IxvaVel.Authentications.Models.AccountInfo GetLoginAccount(this IWorkContextCore workContext)
        {
            // Returns null when nothing is stored under LU or the stored value is not an
            // AccountInfo, because GetValue falls back to default.
            return workContext.GetItemValue<IxvaVel.Authentications.Models.AccountInfo>(WorkContextItemsKeys.LU);
        }
        
        public static long GetAccountId(this IWorkContextCore workContext)
        {
            if(!workContext.Identity.IsAuthenticated)
            {
                throw new Exception("未认证");
            }
            // Identity.Id holds the AccountId as a string, as written by SetWorkContextIdentity,
            // so "42" gives 42 and a non-numeric id throws.
            if(long.TryParse(workContext.Identity.Id, out var accountId))
            {
                return accountId;
            }
            else
            {
                throw new Exception($"IdentityId: {workContext.Identity.Id}不是一个Long类型的Id");
            }
        }

        public static async Task SetWorkContextIdentityBySsidAsync(this IWorkContextCoreSetter workContextSetter, string ssid)
        {
            if(workContextSetter == null)
            {
                throw new ArgumentNullException(nameof(workContextSetter));
            }

            // An empty ssid is only logged, and the context is left unauthenticated.
            if(StringExtention.IsNullOrEmpty(ssid))
            {
                workContextSetter.GetLogger(typeof(StandardLibWorkContextExtensions).FullName + ".SetWorkContextIdentity").LogDebug($"argument ssid is null, ignore set workcontext identity");
                return; 
            }
            
            // This path bypasses the memory cache. A missing or expired session throws here, so
            // the identity is never set and the exception reaches the caller.
            var usr = await GetUserBySsidFromRedisAsync(ssid);
            workContextSetter.SetWorkContextIdentity(ssid, usr);
        }

        public static void SetWorkContextIdentity(this IWorkContextCoreSetter workContextSetter, string ssid, AccountInfo loginUser)
        {
            if(workContextSetter == null)
            {
                throw new ArgumentNullException(nameof(workContextSetter));
            }

            if(loginUser == null)
            {
                workContextSetter.GetLogger(typeof(StandardLibWorkContextExtensions).FullName + ".SetWorkContextIdentity").LogDebug($"argument loginUser is null, ignore set workcontext identity");
                return; 
            }
            
            // The account is stored under LU for GetLoginAccount. Its id, name and the ssid are
            // also stored under plain keys. TryAdd keeps any existing LU entry, while the Add
            // calls fail on a key that already exists.
            if(loginUser != null)
            {
                workContextSetter.SetIdentity(new WorkContextIdentityInfo()
                {
                    Id = loginUser.AccountId.ToString(),
                    Name = loginUser.UserName,
                    IsAuthenticated = true,
                    Ssid = ssid
                });
                workContextSetter.Items.TryAdd(WorkContextItemsKeys.LU, loginUser);
                workContextSetter.Items.Add("uid", loginUser.AccountId);
                workContextSetter.Items.Add("uname", loginUser.UserName);
                workContextSetter.Items.Add("ssid", ssid);
            }
        }

        private static Task<AccountInfo> GetUserBySsidFromMemoryCacheAsync(IServiceProvider serviceProvider, string ssid)
        {
            var cache = serviceProvider.GetRequiredService<IMemoryCache>();
            // There is one cache entry per ssid, so different sessions never share a cached
            // account.
            return cache.GetOrCreate("usr:ssid-"+ssid, async entry =>
            {
                // The entry is committed when this factory returns its Task, at the first await, so
                // the expirations are set before it: found users stay cached while requested at
                // least every 30 seconds, but never longer than 2 minutes overall.
                entry.SlidingExpiration = TimeSpan.FromSeconds(30);
                entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(2);
                // This token lets an entry be expired early, independently of the sliding and
                // absolute expirations set above.
                var miss = new CancellationTokenSource();
                entry.AddExpirationToken(new CancellationChangeToken(miss.Token));
                AccountInfo usr = null;
                try
                {
                    // The lookup throws rather than returning null, so usr is null below when it
                    // failed, or if the session cache service returns null account data without throwing.
                    usr = await GetUserBySsidFromRedisAsync(ssid);
                }
                finally
                {
                    if(usr == null)
                    {
                        // A failed or empty lookup expires after one second. Repeated requests for
                        // a bad ssid within that second get the same failed Task back, and later
                        // requests retry the lookup.
                        miss.CancelAfter(TimeSpan.FromSeconds(1));
                    }
                }
                return usr;
            });
        }

        private static async Task<AccountInfo> GetUserBySsidFromRedisAsync(string ssid)
        {
            // The service is resolved from the root provider, not the work context's scope, so
            // this works without a current request.
            var loginSessionCacheService = AgileLabContexts.Context.RootServiceProvider.GetRequiredService<LoginSessionCacheService>();

            var cachedDeviceSession = await loginSessionCacheService.GetDeviceSessionAsync(ssid);
            if(cachedDeviceSession == null)
            {
                throw new Exception($"Session:[{ssid}]未在缓存中找到");
            }

            // The comparison uses local time, and an ExpireTime equal to now already counts as
            // expired.
            if(cachedDeviceSession.ExpireTime <= DateTime.Now)
            {
                throw new Exception($"Session:[{ssid}]已过期");
            }

            // The account is looked up by the AccountId recorded in the session, not by the ssid.
            var accountInfo = await loginSessionCacheService.GetAccountAsync(cachedDeviceSession.AccountId);
            if(accountInfo == null)
            {
                throw new Exception($"Session:[{ssid}]对应的Account:#[{cachedDeviceSession.AccountId}]未在缓存中找到");
            }
            return accountInfo;
        }


        private static async Task<SessionInfo> GetDeviceSessionFromDbAsync(string ssid)
        {
            var currentWorkContext = AgileLabContexts.Context.RootServiceProvider.GetCurrentWorkContext<IWorkContextCore>();

            // The scope wraps the current work context, and the using declaration disposes it only
            // after the awaited call completes.
            using var scope = currentWorkContext.CreateScopeWithWorkContext();
            var deviceSessionGetService = scope.WorkContext.Resolve<IDeviceSessionGetService>();
            return await deviceSessionGetService.GetDeviceSessionAsync(ssid);
        }

        private static async Task<AccountInfo> GetAccountFromDbAsync(long accountId)
        {
            var currentWorkContext = AgileLabContexts.Context.RootServiceProvider.GetCurrentWorkContext<IWorkContextCore>();

            using var scope = currentWorkContext.CreateScopeWithWorkContext();
            var deviceSessionGetService = scope.WorkContext.Resolve<IDeviceSessionGetService>();
            return await deviceSessionGetService.GetAccountAsync(accountId);
        }
    }
}
