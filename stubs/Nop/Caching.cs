// Stand-in of the platform's cache: keys with format parameters, an in-process store.
using System.Collections.Concurrent;

namespace Nop.Core.Caching;

public class CacheKey
{
    public CacheKey(string key) => Key = key;

    public string Key { get; protected set; }

    public int CacheTime { get; set; } = 60;
}

public interface IStaticCacheManager
{
    Task<T> GetAsync<T>(CacheKey key, Func<T> acquire);

    Task SetAsync<T>(CacheKey key, T data);

    Task RemoveAsync(CacheKey key);

    CacheKey PrepareKeyForDefaultCache(CacheKey key, params object[] keyParams);
}

public class MemoryCacheManager : IStaticCacheManager
{
    private readonly ConcurrentDictionary<string, (object Value, DateTime ExpiresUtc)> _items = new();

    public Task<T> GetAsync<T>(CacheKey key, Func<T> acquire)
    {
        if (_items.TryGetValue(key.Key, out var item) && item.ExpiresUtc > DateTime.UtcNow)
            return Task.FromResult((T)item.Value);

        var value = acquire();
        if (value != null && key.CacheTime > 0)
            _items[key.Key] = (value, DateTime.UtcNow.AddMinutes(key.CacheTime));
        return Task.FromResult(value);
    }

    public Task SetAsync<T>(CacheKey key, T data)
    {
        _items[key.Key] = (data, DateTime.UtcNow.AddMinutes(key.CacheTime));
        return Task.CompletedTask;
    }

    public Task RemoveAsync(CacheKey key)
    {
        _items.TryRemove(key.Key, out _);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Parameters go into string.Format unchanged, while the platform first turns entities into
    /// their Ids and lists of numbers into a hash.
    /// </summary>
    public CacheKey PrepareKeyForDefaultCache(CacheKey key, params object[] keyParams) =>
        new(string.Format(key.Key, keyParams)) { CacheTime = key.CacheTime };
}
