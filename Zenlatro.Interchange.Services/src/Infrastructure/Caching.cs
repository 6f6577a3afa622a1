/*
 * Keeps objects in its own System.Runtime.Caching MemoryCache, each under an absolute expiry, and
 * records that expiry in a side map so the remaining life of a key can be read back. Every Add
 * overload goes through Put, which sets the expiry, a removal callback that drops the side record,
 * and an optional file watch. The Async forms only run the same work on the thread pool. Key
 * searches match substrings over a snapshot of the keys. A separate key set, the tracker, changes
 * only through PrimeCache and its own add and remove calls. DualCachingService puts a near
 * ICachingService in front of a far one.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Caching;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Zenlatro.Common;
using Zenlatro.Common.Interfaces;

namespace Zenlatro.Infrastructure.Caching
{
    /// <summary>
    /// The in-process cache: entries expire after their own timeout or the default one
    /// (Caching:DefaultTimeoutMinutes, 60), or when the file they depend on changes. With
    /// defaultJson an entry is kept as its JSON text and read back from it.
    /// </summary>
    public class MemoryCachingService : ICachingService
    {
        /// <summary>
        /// Its own instance, so entries are not shared with MemoryCache.Default or with another
        /// service object.
        /// </summary>
        private readonly MemoryCache _cache;
        /// <summary>
        /// Absolute expiry per key, written by Put and by Get with a keyTimeout; only
        /// GetKeyRemainingLifeSpan reads it.
        /// </summary>
        private readonly ConcurrentDictionary<string, DateTimeOffset> _expiries = new ConcurrentDictionary<string, DateTimeOffset>();
        /// <summary>
        /// Used as a concurrent set of keys whose byte values are always 0; cache adds and removes
        /// do not change it.
        /// </summary>
        private readonly ConcurrentDictionary<string, byte> _tracker = new ConcurrentDictionary<string, byte>();

        public MemoryCachingService(string name = "zenlatro")
        {
            _cache = new MemoryCache(name);
        }

        /// <summary>
        /// Read from settings on every use, with 60 passed as the fallback.
        /// </summary>
        private static TimeSpan DefaultTimeout => TimeSpan.FromMinutes(AppSettings.GetInt("Caching:DefaultTimeoutMinutes", 60));

        private void Put(string key, object value, bool defaultJson, TimeSpan? timeout, CacheDependencyParam dependency = null)
        {
            // A null key or value is ignored without error.
            if (key == null || value == null) return;
            // Example: a 5 minute timeout expires at now + 5 minutes; a null timeout takes
            // DefaultTimeout.
            var expiry = DateTimeOffset.UtcNow + (timeout ?? DefaultTimeout);
            var policy = new CacheItemPolicy
            {
                AbsoluteExpiration = expiry,
                RemovedCallback = args => _expiries.TryRemove(args.CacheItem.Key, out _)
            };
            // The watch is attached only if the file exists at add time; otherwise the entry
            // depends on expiry alone.
            if (dependency != null && File.Exists(dependency.FilePath))
            {
                // HostFileChangeMonitor needs absolute paths, hence GetFullPath on a possibly
                // relative path; a change to the file removes the entry.
                policy.ChangeMonitors.Add(new HostFileChangeMonitor(new List<string> { Path.GetFullPath(dependency.FilePath) }));
            }
            // With defaultJson the stored value is JSON text, so later changes to the caller's
            // object do not reach the cache, and Get must pass defaultJson to get T back.
            _cache.Set(key, defaultJson ? JsonConvert.SerializeObject(value) : value, policy);
            // Recorded after Set so that the removal callback of a replaced entry under the same
            // key, which runs during Set, cannot delete the new expiry.
            _expiries[key] = expiry;
        }

        public void Add(string key, object value, bool defaultJson = false) => Put(key, value, defaultJson, null);

        public Task AddAsync(string key, object value, bool defaultJson = false) => Task.Run(() => Add(key, value, defaultJson));

        public void Add(string key, object value, CacheDependencyParam cacheDependency, bool defaultJson = false) => Put(key, value, defaultJson, null, cacheDependency);

        public Task AddAsync(string key, object value, CacheDependencyParam cacheDependency, bool defaultJson = false) => Task.Run(() => Add(key, value, cacheDependency, defaultJson));

        public void Add(string key, object value, TimeSpan? absoluteExpiration, bool defaultJson = false) => Put(key, value, defaultJson, absoluteExpiration);

        public Task AddAsync(string key, object value, TimeSpan? absoluteExpiration, bool defaultJson = false) => Task.Run(() => Add(key, value, absoluteExpiration, defaultJson));

        /// <summary>
        /// Every key contains the empty string, so this matches and removes all entries.
        /// </summary>
        public Task ClearAllAsync() => Task.Run(() => RemoveAll(new[] { "" }));

        /// <summary>The entry as T (default when missing or of another type); a keyTimeout restarts its life.</summary>
        public T Get<T>(string key, bool defaultJson = false, TimeSpan? keyTimeout = null)
        {
            // A null key yields default(T) without reaching MemoryCache.
            var value = key == null ? null : _cache.Get(key);
            if (value == null) return default(T);
            if (keyTimeout.HasValue)
            {
                // Re-stores the same value with a fresh absolute expiry: a 10 minute keyTimeout
                // gives now + 10 minutes, whatever was left. The new policy carries only that
                // expiry.
                _cache.Set(key, value, new CacheItemPolicy { AbsoluteExpiration = DateTimeOffset.UtcNow + keyTimeout.Value });
                // Written after Set for the same reason as in Put.
                _expiries[key] = DateTimeOffset.UtcNow + keyTimeout.Value;
            }
            // Only a string value is deserialized, giving a new object on each call, so changes to
            // it are not written back.
            if (defaultJson && value is string json)
            {
                return JsonConvert.DeserializeObject<T>(json);
            }
            // A type mismatch, including JSON text read without defaultJson for a non-string T,
            // returns default(T) rather than throwing.
            return value is T typed ? typed : default(T);
        }

        public Task<T> GetAsync<T>(string key, bool defaultJson = false, TimeSpan? keyTimeout = null) => Task.Run(() => Get<T>(key, defaultJson, keyTimeout));

        /// <summary>The entry of the key within the domain (the domain prefixes the key).</summary>
        public T Get<T>(string key, string domain, bool defaultJson = false, TimeSpan? keyTimeout = null) => Get<T>(domain + key, defaultJson, keyTimeout);

        public Task<T> GetAsync<T>(string key, string domain, bool defaultJson = false, TimeSpan? keyTimeout = null) => Task.Run(() => Get<T>(key, domain, defaultJson, keyTimeout));

        public void Remove(string key)
        {
            _cache.Remove(key);
            _expiries.TryRemove(key, out _);
        }

        public Task RemoveAsync(string key) => Task.Run(() => Remove(key));

        /// <summary>Removes the keys containing any of the strings, or the one key they make up together.</summary>
        public void RemoveAll(string[] containsStrings, bool containsStringsRepresentSingleKey = false)
        {
            // Single-key mode: { "users:", "42" } removes exactly "users:42" and no key that
            // merely contains it.
            if (containsStringsRepresentSingleKey)
            {
                Remove(string.Concat(containsStrings));
                return;
            }
            // Substring mode: { "users" } removes "users:42" and "admin-users" alike.
            foreach (var key in GetAllKeys(containsStrings))
            {
                Remove(key);
            }
        }

        public Task RemoveAllAsync(string[] containsStrings, bool containsStringsRepresentSingleKey = false) => Task.Run(() => RemoveAll(containsStrings, containsStringsRepresentSingleKey));

        /// <summary>
        /// The task is not awaited, so this returns before removal finishes and any exception stays
        /// on the task.
        /// </summary>
        public void RemoveAllOnBackgroundTask(string[] containsStrings, bool containsStringsRepresentSingleKey = false) => RemoveAllAsync(containsStrings, containsStringsRepresentSingleKey);

        public IList<string> GetAllKeys() => _cache.Select(e => e.Key).ToList();

        public IList<string> GetAllKeys(string[] containsStrings) =>
            GetAllKeys().Where(k => (containsStrings ?? new string[0]).Any(s => s != null && k.Contains(s))).ToList();

        public Dictionary<string, object> GetAll(string[] containsStrings) =>
            GetAllKeys(containsStrings).Select(k => new KeyValuePair<string, object>(k, _cache.Get(k))).Where(p => p.Value != null).ToDictionary(p => p.Key, p => p.Value);

        /// <summary>
        /// Enumerates a copied dictionary, so later cache changes do not affect it.
        /// </summary>
        public IDictionaryEnumerator GetEnumerator() => _cache.ToDictionary(e => e.Key, e => e.Value).GetEnumerator();

        /// <summary>Entries are the stored objects themselves, so a caller can change them.</summary>
        public bool AreValuesMutable() => true;

        public TimeSpan GetKeyRemainingLifeSpan(string key) =>
            _cache.Contains(key) && _expiries.TryGetValue(key, out var expiry) ? expiry - DateTimeOffset.UtcNow : TimeSpan.Zero;

        /// <summary>Starts the key tracker from the keys the cache holds.</summary>
        public void PrimeCache()
        {
            // Cleared first so that keys gone from the cache since the last prime do not linger.
            _tracker.Clear();
            foreach (var key in GetAllKeys()) AddKeyToKeyTracker(key);
        }

        /// <summary>
        /// Indexer assignment makes a duplicate add a plain overwrite.
        /// </summary>
        public void AddKeyToKeyTracker(string key) => _tracker[key] = 0;

        public void RemoveKeyFromKeyTracker(string key) => _tracker.TryRemove(key, out _);

        public int GetKeyTrackerCount() => _tracker.Count;
    }

    /// <summary>
    /// Two cache levels: the in-process store in front of the shared cache. Reads fill the
    /// in-process store; writes go to both.
    /// </summary>
    public class DualCachingService : IDualCachingService
    {
        private readonly ICachingService _near;
        private readonly ICachingService _far;

        public DualCachingService(ICachingService near, ICachingService far)
        {
            _near = near;
            _far = far;
        }

        public async Task<T> GetAsync<T>(string key)
        {
            // The near store is tried first; a non-null value ends the lookup without touching
            // far.
            var value = _near.Get<T>(key);
            if (value != null) return value;
            value = await _far.GetAsync<T>(key);
            // A far hit is copied into near with near's default timeout, not with the far entry's
            // remaining life.
            if (value != null) _near.Add(key, value);
            return value;
        }

        public async Task AddAsync<T>(string key, T t, TimeSpan? keyTimeout = null)
        {
            // Near is written synchronously before far, so if the far write fails near still holds
            // the value; a null keyTimeout gives each level its own default.
            _near.Add(key, t, keyTimeout);
            await _far.AddAsync(key, t, keyTimeout);
        }
    }
}
