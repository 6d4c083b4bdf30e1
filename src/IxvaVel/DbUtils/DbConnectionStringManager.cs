/*
 * Builds the database connection string for the current request's tenant and subsystem and returns
 * it as an Npgsql connection string builder. GetDbConnectionStringAsync fixes the provider to
 * PostgreSQL and asks GetConnectionString for the raw string. The Center subsystem reads it from
 * configuration, Tenant uses a cached per-tenant lookup, and every other subsystem uses a cached
 * per-tenant, per-subsystem lookup. PopulateRuntimeParameters then adds an application name and an
 * idle lifetime when the string does not already set them. Tenant and identity come from the
 * injected work context.
 */
using Microsoft.Extensions.Caching.Memory;
using System.Data.Common;
using IxvaVel.ComponetModels;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using IxvaVel;
using IxvaVel.WorkContexts;

namespace IxvaVel.DbUtils
{
    public class DbConnectionStringManager : IDbConnectionStringManager, AgileLabs.IScoped
    {
        private readonly IConfiguration _configuration;
        private readonly IWorkContext _workContext;
        private readonly IDbConectionStringProvider _dbConectionStringProvider;
        private readonly IAppHostConfig _appHostConfig;
        private readonly IMemoryCache _memoryCache;
        private readonly ILogger<DbConnectionStringManager> _logger;

        /// <summary>
        /// New GUID per instance in "N" format (32 hex digits, no hyphens), so each scoped instance
        /// can be told apart.
        /// </summary>
        public string Id { get; }
        public DbConnectionStringManager(IConfiguration configuration,
             IWorkContext workContext,
             IDbConectionStringProvider dbConectionStringProvider,
             IAppHostConfig appHostConfig,
             IMemoryCache memoryCache,
             ILogger<DbConnectionStringManager> logger
            )
        {
            this.Id = Guid.NewGuid().ToString("N");
            this._configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
            this._workContext = workContext ?? throw new ArgumentNullException(nameof(workContext));
            this._dbConectionStringProvider = dbConectionStringProvider ?? throw new ArgumentNullException(nameof(dbConectionStringProvider));
            this._appHostConfig = appHostConfig;
            this._memoryCache = memoryCache;
            _logger = logger;
        }

        public async Task<(InfraRdsType providerType, DbConnectionStringBuilder conStrBuilder)> GetDbConnectionStringAsync()
        {
            var ttid = this._workContext.Tenant.Ttid;
            var provider = "Postgresql";
            // The fixed string is parsed case-insensitively, so "Postgresql" matches
            // InfraRdsType.PostgreSql; both a failed parse and an undefined value throw.
            if (!Enum.TryParse(provider, true, out InfraRdsType providerType) || !Enum.IsDefined(providerType))
            {
                throw new Exception($"Invliad provider: {provider}");
            }
            var currentSubSystem = this._appHostConfig.SubSystemName;
            var connectionString = await GetConnectionString(currentSubSystem);
            // Also catches the null that the failing-provider branch of GetConnectionString caches
            // and returns.
            if (string.IsNullOrEmpty(connectionString))
            {
                throw new System.InvalidOperationException("Db connectonString 不能为空");
            }
            DbConnectionStringBuilder conStrBuilder;
            if (providerType == InfraRdsType.PostgreSql)
            {
                conStrBuilder = new Npgsql.NpgsqlConnectionStringBuilder(PopulateRuntimeParameters(connectionString));
            }
            else
            {
                throw new Exception($"Unsupported provider: {provider}");
            }
            return (providerType, conStrBuilder);
        }

        private string PopulateRuntimeParameters(string originalConnectionString)
        {
            // Segments without "=" are dropped, and each segment is split only at its first "=",
            // so "Host=db;Password=a=b" yields Host→"db" and Password→"a=b"; a key repeated with
            // the exact same spelling makes ToDictionary throw.
            var dict = originalConnectionString.Split(";").Where(x => x.Contains("=")).Select(x =>
            {
                var splites = x.Split('=', 2);
                return new Tuple<string, string>(splites[0], splites[1]);
            }).ToDictionary(key => key.Item1, value => value.Item2);

            // TryAdd keeps any value the string already has, but only when the key matches
            // "Application Name" exactly, since keys are neither trimmed nor case-folded; the
            // value reads "{entry assembly}/{ttid}/{identity id}".
            dict.TryAdd("Application Name", $"{System.Reflection.Assembly.GetEntryAssembly()!.GetName().Name}/{this._workContext.Tenant.Ttid}/{this._workContext.Identity.Id}");
            // Npgsql reads this setting in seconds.
            dict.TryAdd("Connection Idle Lifetime", "60");
            // The rebuilt string has no empty segments, so a trailing ";" in the source is
            // dropped.
            return string.Join(";", dict.Select(x => x.Key + "=" + x.Value));
        }
        private async Task<string> GetConnectionString(SubSystemCode currentSubSystem)
        {
            var connectionString = string.Empty;
            switch (currentSubSystem)
            {
                case SubSystemCode.Center:
                    connectionString = _configuration.GetConnectionString("Default");
                    break;
                case SubSystemCode.Tenant:
                    // Cached for 2 minutes per TenantId; the expiry is set before the provider
                    // call, and exceptions from the provider reach the caller.
                    connectionString = await this._memoryCache.GetOrCreateAsync<string?>($"dbconnstring:tenant-{this._workContext.Tenant.TenantId}", async entry =>
                    {
                        entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(2);
                        return await _dbConectionStringProvider.GetTenantConnectionString(this._workContext.Tenant.TenantId);
                    });
                    break;
                case SubSystemCode.Ops:
                case SubSystemCode.Merchant:
                case SubSystemCode.Consumer:
                // Ops, Merchant, Consumer and any unlisted value share this branch; the key
                // includes the subsystem so each gets its own entry.
                default:
                    connectionString = await this._memoryCache.GetOrCreateAsync<string?>($"dbconnstring:tenant-{this._workContext.Tenant.TenantId}:subsystem-{currentSubSystem}", async entry =>
                    {
                        try
                        {
                            var result = await _dbConectionStringProvider.GetTenantSubSystemConnectionString(this._workContext.Tenant.TenantId, currentSubSystem);
                            // The 2-minute expiry is set only once the lookup has succeeded.
                            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(2);
                            return result;
                        }
                        catch (System.Exception ex)
                        {
                            // A failed lookup caches null for 2 seconds, so calls within that
                            // window skip the provider and GetDbConnectionStringAsync throws for
                            // the empty string.
                            entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(2);
                            _logger.LogError(ex, "GetTenantSubSystemConnectionString出现异常");
                            return null;
                        }
                    });
                    break;
            }

            return connectionString;
        }
    }
}
