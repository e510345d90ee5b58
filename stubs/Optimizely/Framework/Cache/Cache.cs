// Stand-in for Optimizely CMS 12 (EPiServer.Framework.Cache): the synchronized object cache over MemoryCache.
using System;
using Microsoft.Extensions.Caching.Memory;

namespace EPiServer.Framework.Cache
{
    public enum CacheTimeoutType { Sliding }

    public class CacheEvictionPolicy
    {
        /// <summary>
        /// The timeoutType argument is ignored in this stub, unlike Optimizely, which keeps it as
        /// TimeoutType; Insert below always turns a positive Expiration into a sliding expiration.
        /// </summary>
        public CacheEvictionPolicy(TimeSpan expiration, CacheTimeoutType timeoutType) { Expiration = expiration; }
        public TimeSpan Expiration { get; }
    }

    public interface IObjectInstanceCache
    {
        object Get(string key);
        void Insert(string key, object value, CacheEvictionPolicy evictionPolicy);
        void Remove(string key);
    }

    public interface ISynchronizedObjectInstanceCache : IObjectInstanceCache { }

    public static class ObjectInstanceCacheExtensions
    {
        public static T Get<T>(this IObjectInstanceCache cache, string key) where T : class => cache.Get(key) as T;
    }

    /// <summary>One process, so the synchronized cache is the local MemoryCache.</summary>
    public class MemoryObjectInstanceCache : ISynchronizedObjectInstanceCache
    {
        private MemoryCache _cache = new MemoryCache(new MemoryCacheOptions());

        public object Get(string key) => _cache.Get(key);

        public void Insert(string key, object value, CacheEvictionPolicy evictionPolicy)
        {
            var options = new MemoryCacheEntryOptions();
            if (evictionPolicy.Expiration > TimeSpan.Zero) options.SlidingExpiration = evictionPolicy.Expiration;
            _cache.Set(key, value, options);
        }

        public void Remove(string key) => _cache.Remove(key);
    }
}
