// Stand-in for the nopCommerce host: the static cache (in memory).
using System.Collections.Concurrent;

namespace Nop.Core.Caching
{
    public interface IStaticCacheManager
    {
        /// <summary>Gets a cached value, or calls acquire and caches its result; without acquire, the default when absent</summary>
        Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire = null);

        Task SetAsync<T>(CacheKey key, T data);

        Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters);

        Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters);

        CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters);
    }

    public static class StaticCacheManagerExtensions
    {
        public static async Task<T> GetAsync<T>(this IStaticCacheManager cacheManager, CacheKey key, T defaultValue) =>
            await cacheManager.GetAsync<T>(key) is { } value ? value : defaultValue;

        public static Task<T> GetAsync<T>(this IStaticCacheManager cacheManager, CacheKey key, Func<T> acquire) =>
            cacheManager.GetAsync(key, () => Task.FromResult(acquire()));
    }

    public class MemoryCacheManager : IStaticCacheManager
    {
        private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresOnUtc)> _entries = new(StringComparer.OrdinalIgnoreCase);

        public CacheKey PrepareKeyForDefaultCache(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            var key = string.Format(cacheKey.Key, cacheKeyParameters);
            return new CacheKey(key, cacheKey.Prefixes.ToArray()) { CacheTime = cacheKey.CacheTime };
        }

        public async Task<T> GetAsync<T>(CacheKey key, Func<Task<T>> acquire = null)
        {
            if (_entries.TryGetValue(key.Key, out var entry) && entry.ExpiresOnUtc > DateTime.UtcNow)
                return (T)entry.Value;
            if (acquire == null)
                return default;
            var value = await acquire();
            if (value != null)
                await SetAsync(key, value);
            return value;
        }

        public Task SetAsync<T>(CacheKey key, T data)
        {
            if (key.CacheTime > 0)
                _entries[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));
            return Task.CompletedTask;
        }

        public Task RemoveAsync(CacheKey cacheKey, params object[] cacheKeyParameters)
        {
            _entries.TryRemove(PrepareKeyForDefaultCache(cacheKey, cacheKeyParameters).Key, out _);
            return Task.CompletedTask;
        }

        public Task RemoveByPrefixAsync(string prefix, params object[] prefixParameters)
        {
            // The prefixParameters are ignored here; nopCommerce formats them into the prefix
            // before matching, so a parameterised prefix removes nothing in this stub.
            foreach (var key in _entries.Keys.Where(key => key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
                _entries.TryRemove(key, out _);
            return Task.CompletedTask;
        }
    }
}
