// Stand-in for the outside AgileLabs framework's Redis client: the lock calls, handed on to
// StackExchange.Redis.
using StackExchange.Redis;

namespace AgileLabs.Caching.Redis
{
    public interface IRedisClient
    {
        Task<bool> LockTakeAsync(string key, RedisValue value, TimeSpan expiry);

        Task<bool> LockReleaseAsync(string key, RedisValue value);
    }

    public class RedisClient : IRedisClient
    {
        private readonly IConnectionMultiplexer _connectionMultiplexer;

        public RedisClient(IConnectionMultiplexer connectionMultiplexer)
        {
            _connectionMultiplexer = connectionMultiplexer;
        }

        public Task<bool> LockTakeAsync(string key, RedisValue value, TimeSpan expiry) => _connectionMultiplexer.GetDatabase().LockTakeAsync(key, value, expiry);

        public Task<bool> LockReleaseAsync(string key, RedisValue value) => _connectionMultiplexer.GetDatabase().LockReleaseAsync(key, value);
    }
}
