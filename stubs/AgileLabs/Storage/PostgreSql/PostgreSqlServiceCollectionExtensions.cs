// Stand-in for the outside AgileLabs framework's PostgreSQL storage registration: this host's
// stores open their own Npgsql connections, so it registers nothing.
using Microsoft.Extensions.DependencyInjection;

namespace AgileLabs.Storage.PostgreSql
{
    public static class PostgreSqlServiceCollectionExtensions
    {
        public static IServiceCollection RegisterPostgreSql(this IServiceCollection services) => services;
    }
}
