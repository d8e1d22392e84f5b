/*
 * Lets callers empty all cached results; MemoryCacheService implements it.
 */
namespace CacheManager.Interfaces;

public interface IMemoryCacheService
{
    void ClearCache();
}
