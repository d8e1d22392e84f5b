/*
 * Method attributes that switch on result caching and set how long a result lives; DeepCacheable
 * also asks for results to be deep-copied.
 */
namespace CacheManager;

[AttributeUsage(AttributeTargets.Method)]
public class CacheableAttribute(int value = 300, CacheUnit unit = CacheUnit.Minutes) : Attribute
{
    /// <summary>
    /// Example: (2, Hours) gives two hours. The default is 300 minutes, and an enum value outside
    /// the three units throws when the attribute is built.
    /// </summary>
    public TimeSpan Duration { get; } = unit switch
    {
        CacheUnit.Minutes => TimeSpan.FromMinutes(value),
        CacheUnit.Hours   => TimeSpan.FromHours(value),
        CacheUnit.Days    => TimeSpan.FromDays(value),
        _                 => throw new ArgumentOutOfRangeException()
    };
}




[AttributeUsage(AttributeTargets.Method)]
public class DeepCacheableAttribute(int value, CacheUnit unit = CacheUnit.Minutes) : CacheableAttribute(value, unit)
{
}


public enum CacheUnit
{
    Minutes,
    Hours,
    Days,
}
