using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading.Tasks;
using static Zenlatro.Common.Entities.CachingConstants;

namespace Zenlatro.Common.Interfaces
{
    /// <summary>
    /// Caching Service Adapter
    /// </summary>
    public interface ICachingService
    {
        /// <summary>
        /// a null timeout will use the pre-configured default for newly created items or use the value of the last set KeyTimeout otherwise.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <param name="defaultJson">If true, the value will be serialized to JSON and stored as a string. If false, it will be stored as the actual object.</param>
        void Add(string key, object value, bool defaultJson = false);

        /// <summary>
        /// Async form of Add. The defaultJson flag means the same as in the synchronous overload.
        /// </summary>
        Task AddAsync(string key, object value, bool defaultJson = false);

        /// <summary>
        /// Adds an item tied to a cache dependency, described by CacheDependencyParam.
        /// </summary>
        void Add(string key, object value, CacheDependencyParam cacheDependency, bool defaultJson = false);

        /// <summary>
        /// Async form of the dependency overload.
        /// </summary>
        Task AddAsync(string key, object value, CacheDependencyParam cacheDependency, bool defaultJson = false);

        /// <summary>
        /// Adds an item with an absolute expiration. A null value falls back to the timeout rule
        /// described on Add.
        /// </summary>
        void Add(string key, object value, TimeSpan? absoluteExpiration, bool defaultJson = false);

        /// <summary>
        /// Async form of the absolute-expiration overload.
        /// </summary>
        Task AddAsync(string key, object value, TimeSpan? absoluteExpiration, bool defaultJson = false);

        /// <summary>
        /// Clears every entry in the cache.
        /// </summary>
        Task ClearAllAsync();

        /// <summary>
        /// Reads an item. Pass the same defaultJson value that was used when the item was added, so
        /// stored JSON is read back as JSON.
        /// </summary>
        T Get<T>(string key, bool defaultJson = false, TimeSpan? keyTimeout = null);

        /// <summary>
        /// Async form of Get.
        /// </summary>
        Task<T> GetAsync<T>(string key, bool defaultJson = false, TimeSpan? keyTimeout = null);

        /// <summary>
        /// Access Object from Cache using domain for cache
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="key"></param>
        /// <param name="domain"></param>
        /// <param name="defaultJson"></param>
        /// <param name="keyTimeout"></param>
        /// <returns></returns>
        T Get<T>(string key, string domain, bool defaultJson = false, TimeSpan? keyTimeout = null);

        /// <summary>
        /// Async form of the domain-scoped Get.
        /// </summary>
        Task<T> GetAsync<T>(string key, string domain, bool defaultJson = false, TimeSpan? keyTimeout = null);

        /// <summary>
        /// Removes a single key.
        /// </summary>
        void Remove(string key);

        /// <summary>
        /// Async form of Remove.
        /// </summary>
        Task RemoveAsync(string key);

        /// <summary>
        /// Removes keys matched by the given strings. The second flag says whether the strings
        /// together form one key.
        /// </summary>
        void RemoveAll(string[] containsStrings, bool containsStringsRepresentSingleKey = false);

        /// <summary>
        /// Async form of RemoveAll.
        /// </summary>
        Task RemoveAllAsync(string[] containsStrings, bool containsStringsRepresentSingleKey = false);

        /// <summary>
        /// Same removal as RemoveAll, but returns without waiting for it to run.
        /// </summary>
        void RemoveAllOnBackgroundTask(string[] containsStrings, bool containsStringsRepresentSingleKey = false);

        /// <summary>
        /// Returns every key in the cache.
        /// </summary>
        IList<string> GetAllKeys();

        /// <summary>
        /// Returns only the keys matched by the given strings.
        /// </summary>
        IList<string> GetAllKeys(string[] containsStrings);

        /// <summary>
        /// Returns the entries whose keys are matched by the given strings, as key to value.
        /// </summary>
        Dictionary<string, object> GetAll(string[] containsStrings);

        /// <summary>
        /// Enumerates the cache entries directly.
        /// </summary>
        IDictionaryEnumerator GetEnumerator();

        /// <summary>
        /// Tells callers whether stored values can change after they are added.
        /// </summary>
        bool AreValuesMutable();

        /// <summary>
        /// Returns how long the key has left before it expires.
        /// </summary>
        TimeSpan GetKeyRemainingLifeSpan(string key);

        /// <summary>
        /// Prime the cache with the default Zenlatro caching keys
        /// </summary>
        void PrimeCache();
        /// <summary>
        /// Adds a key to the key tracker, which keeps its own count alongside the cache.
        /// </summary>
        void AddKeyToKeyTracker(string key);

        /// <summary>
        /// Removes a key from the key tracker.
        /// </summary>
        void RemoveKeyFromKeyTracker(string key);

        /// <summary>
        /// Number of keys the tracker currently holds.
        /// </summary>
        int GetKeyTrackerCount();
    }
}
