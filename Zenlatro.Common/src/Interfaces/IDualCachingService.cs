/*
 * Declares a minimal async cache contract: typed reads by key, and typed writes with an optional
 * key timeout.
 */
using System;
using System.Threading.Tasks;
using static Zenlatro.Common.Entities.CachingConstants;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Caching Service Adapter
    /// </summary>
    public interface IDualCachingService
    {
        Task<T> GetAsync<T>(string key);

        Task AddAsync<T>(string key, T t, TimeSpan? keyTimeout = null);
    }
}
