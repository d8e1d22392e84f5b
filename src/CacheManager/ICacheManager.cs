/*
 * Cache contract with typed set and get by key, plus removal.
 */
namespace CacheManager
{
    public interface ICacheManager
    {
        void Set<T>(string key, T value);
        T Get<T>(string key);
        bool Remove();
        bool RemoveAll();
   bool IsInCache(string key);
    }

}
