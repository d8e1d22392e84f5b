/*
 * Empties a memory cache only when it is the concrete MemoryCache; other IMemoryCache
 * implementations are left untouched.
 */
namespace CacheManager.Extensions;

using Microsoft.Extensions.Caching.Memory;

public static class MemoryCacheExtensions
{
    public static void ClearAll(this IMemoryCache cache)
    {
        if(cache is MemoryCache memCache)
        {
            memCache.Clear();
        }
    }
}
