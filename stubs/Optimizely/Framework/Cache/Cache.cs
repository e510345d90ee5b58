// Stand-in for Optimizely CMS 12 (EPiServer.Framework.Cache): the synchronized object cache over MemoryCache.
using System;
using Microsoft.Extensions.Caching.Memory;

namespace EPiServer.Framework.Cache
{
    public enum CacheTimeoutType { Undefined, Sliding, Absolute }

    public class CacheEvictionPolicy
    {
        public static readonly CacheEvictionPolicy Empty = new CacheEvictionPolicy(TimeSpan.Zero, CacheTimeoutType.Undefined);
        public CacheEvictionPolicy(TimeSpan expiration, CacheTimeoutType timeoutType) { Expiration = expiration; TimeoutType = timeoutType; }
        public TimeSpan Expiration { get; }
        public CacheTimeoutType TimeoutType { get; }
    }

    public interface IObjectInstanceCache
    {
        object Get(string key);
        void Insert(string key, object value, CacheEvictionPolicy evictionPolicy);
        void Remove(string key);
    }

    public interface ISynchronizedObjectInstanceCache : IObjectInstanceCache
    {
        void RemoveLocal(string key);
    }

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
            if (evictionPolicy != null && evictionPolicy.Expiration > TimeSpan.Zero)
            {
                if (evictionPolicy.TimeoutType == CacheTimeoutType.Sliding) options.SlidingExpiration = evictionPolicy.Expiration;
                else options.AbsoluteExpirationRelativeToNow = evictionPolicy.Expiration;
            }
            _cache.Set(key, value, options);
        }

        public void Remove(string key) => _cache.Remove(key);
        public void RemoveLocal(string key) => _cache.Remove(key);
    }
}
