/*
 * Declares a cache class that holds no state and defines no operations.
 */
namespace CacheManager
{
    public class RedisCache
    {


        public RedisCache()
        {

        }

    }
}
