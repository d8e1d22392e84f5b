/*
 * Wraps an interface implementation in a DispatchProxy that caches method results in IMemoryCache.
 * Each call looks for a Cacheable or DeepCacheable attribute on the implementing method first,
 * then on the interface method, and calls without one pass straight through. A marked call gets a
 * key built from the interface name, method signature and serialized arguments. It then goes through
 * either a synchronous GetOrCreate path or, for Task<T> results, an async helper that awaits the
 * result before storing it. A failure in key building, caching or cloning is logged, and the call
 * falls back to invoking the target directly; an exception from the target itself reaches the caller.
 */
using System.Reflection;
using CacheManager.Extensions;
using Microsoft.Extensions.Caching.Memory;
using Serilog;

using System;
using System.Linq;
using System.Runtime.ExceptionServices;

namespace CacheManager.Proxy;

/// <summary>
/// DispatchProxy builds the instance through a parameterless constructor, so the target and cache
/// are null until Create sets them; Invoke assumes Create was used.
/// </summary>
public class CacheProxy<T> : DispatchProxy where T : class
{
    /// <summary>
    /// One static logger per closed CacheProxy&lt;T&gt; type, tagged with the DispatchProxy
    /// context.
    /// </summary>
    private static readonly ILogger Logger = Log.ForContext<DispatchProxy>();
    private T?                      _decorated;
    private IMemoryCache?           _cache;

    /// <summary>
    /// Create&lt;T, CacheProxy&lt;T&gt;&gt; emits a runtime type implementing T, so T must be an
    /// interface or DispatchProxy.Create throws.
    /// </summary>
    public static T Create(T decorated, IMemoryCache cache)
    {
        object proxy = Create<T, CacheProxy<T>>();
        ((CacheProxy<T>)proxy)._decorated = decorated;
        ((CacheProxy<T>)proxy)._cache     = cache;
        return (T)proxy;
    }

    /// <summary>
    /// Runs for every call on the interface, property accessors included.
    /// </summary>
    protected override object? Invoke(MethodInfo? targetMethod, object?[]? args)
    {
        try
        {
            // The concrete method is matched by name and exact parameter types. GetMethod searches
            // public methods only, so explicit interface implementations are not found, and for
            // them only the interface method's attribute counts.
            var implType = _decorated!.GetType();

            // Find the actual method on the concrete implementation class so that we can
            // properly resolve attributes (e.g. [Cacheable]) declared on that method.
            var paramTypes = targetMethod!.GetParameters().Select(p => p.ParameterType)
                                          .ToArray();

            // Look the method up on the implementation type rather than on the proxied interface
            var runtimeMethod = implType.GetMethod(targetMethod.Name, paramTypes);

            // Attribute precedence (concrete method → interface method)
            var cacheAttr = runtimeMethod?.GetCustomAttribute<CacheableAttribute>() ??
                            targetMethod?.GetCustomAttribute<CacheableAttribute>();

            // DeepCacheableAttribute derives from CacheableAttribute, so the lookup above already
            // finds it. This second lookup only decides whether results get cloned, and both
            // attributes give the same Duration.
            var deepCacheAttr = runtimeMethod?.GetCustomAttribute<DeepCacheableAttribute>() ??
                                targetMethod?.GetCustomAttribute<DeepCacheableAttribute>();

            // If no cache attribute is present, invoke the method directly
            if (cacheAttr == null && deepCacheAttr == null)
            {
                // Unmarked methods never touch the cache or the key builder.
                return targetMethod?.Invoke(_decorated, args);
            }

            // Determine expiration duration and whether cloning is required
            TimeSpan duration    = cacheAttr?.Duration?? deepCacheAttr!.Duration;
            bool     needsCloning = deepCacheAttr != null;

            // Generate cache key – wrap in try/catch to avoid proxy failure
            string cacheKey;
            try
            {
                // args may be null for parameterless methods, and GenerateCacheKey handles that.
                // Arguments that JSON cannot serialize, such as object graphs with cycles, throw
                // here and send the call down the uncached path.
                cacheKey = GenerateCacheKey(targetMethod!, args!);
            }
            catch(Exception e)
            {
                Logger.Error(e, e.Message);
                // Fallback: execute method without caching if key generation fails
                return targetMethod?.Invoke(_decorated, args);
            }

            // Only Task<T> takes the async path. Non-generic Task, ValueTask and ValueTask<T> go
            // through the synchronous path, which caches the returned task object itself.
            var returnType = targetMethod!.ReturnType;

            // Handle Task-returning methods similar to MediatR pipeline behaviour
            if (returnType.IsGenericType &&
                returnType.GetGenericTypeDefinition() == typeof(Task<>)
               )
            {
                var resultType = returnType.GetGenericArguments()[0];
                // The private generic helper is found by name and its five parameters and closed
                // over the result type; for example, Task<Order> gives
                // GetOrSetAsyncInternal<Order>. Its Task<TResult?> has the same runtime type as
                // Task<Order>, so DispatchProxy can return it. Renaming the helper or changing its
                // parameter count makes First throw, and the outer catch then turns every such
                // call into an uncached one.
                var method = typeof(CacheProxy<T>).GetMethods(BindingFlags.NonPublic | BindingFlags.Instance)
                                                 .First(m => m.Name          == nameof(GetOrSetAsyncInternal) &&
                                                             m.GetParameters().Length == 5
                                                       )
                                                 .MakeGenericMethod(resultType);

                // The array order must match the helper's parameter list.
                return method.Invoke(this,
                                     [ cacheKey, duration, targetMethod, args, needsCloning ]
                                    );
            }

            // Synchronous caching path
            var cached = _cache!.GetOrCreate(cacheKey,
                                       entry =>
                                       {
                                           // Expiration is set on the entry before the target runs
                                           // and counts from now. A five-minute attribute
                                           // therefore keeps the value at most five minutes after
                                           // the first miss.
                                           entry.AbsoluteExpirationRelativeToNow = duration;
                                           // If the target throws here, the exception leaves
                                           // GetOrCreate, and the outer catch hands it to the caller.
                                           var result = targetMethod.Invoke(_decorated, args);
                                           // The factory's return value is what GetOrCreate
                                           // stores, so in this path the clone is cached, and
                                           // every call below gets its own copy of it. Strings
                                           // and boxed value types are not cloned. Null results
                                           // are stored too and served until expiry.
                                           if (needsCloning &&
                                               result?.GetType() is { } resultType &&
                                               resultType != typeof(string) &&
                                               !resultType.IsValueType
                                              )
                                           {
                                               try
                                               {
                                                   return result.CloneDeep();
                                               }
                                               catch(Exception e)
                                               {
                                                   // A failed clone falls back to caching and returning
                                                   // the original object.
                                                   Logger.Error(e, e.Message);
                                                   // If cloning fails return the original result
                                                   return result;
                                               }
                                           }

                                           return result;
                                       }
                                      );
            return needsCloning && cached is not (null or string) && !cached.GetType().IsValueType ? cached.CloneDeep() : cached;
        }
        catch(TargetInvocationException e) when (e.InnerException != null)
        {
            // The target itself threw: its own exception goes to the caller, and it does not run again.
            ExceptionDispatchInfo.Throw(e.InnerException);
            throw;
        }
        catch(Exception e)
        {
            // Anything thrown by attribute lookup, reflection or the cache ends up here, and the
            // target is then called directly.
            Logger.Error(e, e.Message);
			// Defensive fallback - invoke target without caching
			return targetMethod?.Invoke(_decorated, args);
        }
    }

    /// <summary>
    /// Internal helper that executes the requested asynchronous method from the decorated instance and caches its result when possible.
    /// </summary>
    private async Task<TResult?> GetOrSetAsyncInternal<TResult>(string cacheKey,
                                                                TimeSpan              duration,
                                                                MethodInfo targetMethod,
                                                                object[]? args,
                                                                bool needsCloning)
    {
        // The read and the later Set are separate steps, so concurrent misses on one key each run
        // the target, and the last Set wins.
        var targetRan = false;
        try
        {
            // Try get from cache first
            if (!_cache!.TryGetValue(cacheKey,
                                     out TResult? cachedResult
                                    )
               )
            {
                // Invoke returns the target's own Task<TResult>; the cast relies on the Task<>
                // check made in Invoke.
                targetRan = true;
                var task = (Task<TResult?>)targetMethod.Invoke(_decorated, BindingFlags.DoNotWrapExceptions, null, args, null);
                cachedResult = await task;
                try
                {
                    // The original, uncloned result is stored with an absolute expiration of
                    // duration from now. A failing Set is only logged, and the awaited result is
                    // still returned.
                    _cache.Set(cacheKey,
                               cachedResult,
                               duration
                              );
                }
                catch(Exception e)
                {
                    Logger.Error(e, e.Message);
                }
            }

            // Clone the result for deep-cacheable methods
            if (needsCloning &&
                cachedResult != null &&
                typeof(TResult) != typeof(string) &&
                !typeof(TResult).IsValueType
               )
            {
                // Unlike the synchronous path, cloning happens after the lookup. Every call, hit
                // or miss, gets its own copy, and the cached original is handed out only when
                // cloning fails.
                try
                {
                    return cachedResult.CloneDeep();
                }
                catch(Exception e)
                {
                    Logger.Error(e, e.Message);
                    return cachedResult;
                }
            }

            return cachedResult;
        }
        catch(Exception e) when (!targetRan)
        {
            // Failures from the target itself reach the caller through the returned task; only a
            // failing lookup lands here, and the target then runs directly.
            Logger.Error(e, e.Message);
            // Fallback – execute method directly without using cache
            var task = (Task<TResult?>)targetMethod.Invoke(_decorated, args);
            return await task;
        }
    }

/// <summary>
/// Generates a deterministic cache key from the caller‑supplied arguments.
/// </summary>
/// <param name="method">The <see cref="MethodInfo"/> that is about to be invoked.</param>
/// <param name="args">The runtime arguments for the invocation.</param>
/// <returns>A cache key that encapsulates the state of the objects passed in <paramref name="args"/>.</returns>
private string GenerateCacheKey(MethodInfo method, object[]? args)
{
    // 0.  No user arguments → still generate a deterministic key for consistency.
    if (args == null || args.Length == 0)
        return $"{typeof(T).FullName}.{method}:no-args";

    // 1.  Filter out framework "internal" arguments (e.g. CancellationToken)
    var materialArgs = args.Where(arg => arg?.GetType() != typeof(System.Threading.CancellationToken))
                           .ToArray();

    // Reached when every argument was a CancellationToken, so such calls share the no-argument
    // key. Null arguments pass the filter above and are kept.
    if (materialArgs.Length == 0)
        return $"{typeof(T).FullName}.{method}:no-args";

    // 2.  Serialise every argument into a stable string representation.
    var serializedParts = new List<string>();
    // Each argument adds one part joined by "|"; for example, GetUser(42, "abc", token) on
    // Ns.IUserService gives
    // "Ns.IUserService.Ns.User GetUser(Int32, System.String, System.Threading.CancellationToken):42|abc".
    foreach (var arg in materialArgs)
    {
        if (arg == null)
        {
            serializedParts.Add("null");
            continue;
        }

        var type = arg.GetType();

        // Primitive / simple types → use ToString()
        if (type.IsPrimitive || arg is string || type.IsEnum)
        {
            // Floating-point ToString follows the current culture, so 1.5 may become "1,5".
            // decimal, DateTime and Guid are not primitives and take the member walk below.
            serializedParts.Add(arg.ToString() ?? "null");
            continue;
        }

        // Complex object → capture all instance fields & readable properties across the type hierarchy.
        var dict = new SortedDictionary<string, object?>();
        var current = type;
        // Walks the type and each base class up to object, gathering instance fields and readable
        // non-indexed properties, public or not. Keys carry an f_ or p_ prefix and stay sorted, so
        // the JSON does not depend on reflection order. A base member with the same name as a
        // derived one overwrites its entry, and an auto-property appears twice, once as its
        // backing field and once as the property.
        while (current != null && current != typeof(object))
        {
            // Fields
            foreach (var field in current.GetFields(
                         BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
            {
                try
                {
                    var val = field.GetValue(arg);
                    // IntPtr is stored as text because System.Text.Json does not serialize it.
                    dict[$"f_{field.Name}"] = val is IntPtr ? val.ToString() : val;
                }
                catch
                {
                    // Ignore inaccessible fields; they don't matter for caching.
                }
            }

            // Properties – write‑only & indexed are ignored.
            foreach (var prop in current.GetProperties(
                         BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                     )
            {
                if (!prop.CanRead || prop.GetIndexParameters().Length > 0)
                    continue;

                try
                {
                    // Getters run during key generation, so any side effects they have happen
                    // here; a getter that throws is skipped.
                    var val = prop.GetValue(arg);
                    dict[$"p_{prop.Name}"] = val is IntPtr ? val.ToString() : val;
                }
                catch
                {
                    // Ignore inaccessible properties.
                }
            }

            current = current.BaseType;
        }

        // Serialise the gathered state into a JSON string – gives us a deterministic representation.
        var serialized = System.Text.Json.JsonSerializer.Serialize(dict);
        // Member values are serialized with default options, so nested objects contribute only
        // their public properties.
        serializedParts.Add(serialized);
    }

    // 3.  Combine all argument serialisations, prefix with type + method info.
    // The interface's full name and the method's signature, with its return, parameter and generic
    // argument types, precede the arguments, so overloads and generic instantiations get their own keys.
    return $"{typeof(T).FullName}.{method}:{string.Join("|", serializedParts)}";
}
}
