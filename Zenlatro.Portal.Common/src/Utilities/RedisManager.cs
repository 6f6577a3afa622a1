using StackExchange.Redis;
using System.Collections.Concurrent;

namespace Zenlatro.Portal.Common.Utilities
{
    /// <summary>
    /// One shared Redis connection per connection string
    /// </summary>
    public class RedisManager
    {
        private static readonly ConcurrentDictionary<string, RedisManager> Managers = new();
        private readonly ConnectionMultiplexer _connection;

        private RedisManager(string connectionString)
        {
            _connection = ConnectionMultiplexer.Connect(connectionString);
        }

        /// <summary>
        /// The manager of this connection string, connected on first use
        /// </summary>
        public static RedisManager GetCurrentFor(string connectionString)
        {
            return Managers.GetOrAdd(connectionString, cs => new RedisManager(cs));
        }

        /// <summary>
        /// Pings the server; a failure throws
        /// </summary>
        public string ValidateConnectivity()
        {
            var latency = _connection.GetDatabase().Ping();
            return $"Redis Cache connection successful ({latency.TotalMilliseconds} ms).";
        }
    }
}
