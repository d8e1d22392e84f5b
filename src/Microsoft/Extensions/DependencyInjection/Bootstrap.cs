/*
 * Registers the memory cache and the cache-clearing service, then rewrites existing registrations
 * so that any service with a Cacheable or DeepCacheable method is resolved through a CacheProxy.
 * Only registrations present when AddAutoCachedServices runs are scanned, so it must be called
 * after the services to wrap are registered. Each wrapped service keeps its lifetime: its
 * implementation type is registered as itself, and the interface gets a factory that wraps a
 * resolved instance.
 */
using System.Reflection;
using CacheManager.Proxy;

namespace Microsoft.Extensions.DependencyInjection;

using CacheManager;
using CacheManager.Interfaces;
using CacheManager.Services;

public static class Bootstrap
{
    public static IServiceCollection AddCachedService(this IServiceCollection services)
    {
        // AddMemoryCache registers IMemoryCache as a singleton, so every proxy and the clearing
        // service share one cache.
        services.AddMemoryCache();
        services.AddSingleton<IMemoryCacheService,
            MemoryCacheService>();

        services.AddAutoCachedServices();

        return services;
    }

    public static IServiceCollection AddAutoCachedServices(this IServiceCollection services)
    {
        // A snapshot is taken because the loop removes and adds descriptors on the collection it
        // scans.
        var serviceDescriptors = services.ToList();

        foreach(var descriptor in serviceDescriptors)
        {
            var implType = descriptor.ImplementationType;
            if(implType is null)
                continue; // Skip factories or instances

            // Public instance methods of the class, inherited ones included, and every method of
            // every interface it implements are checked. A match on any one of them wraps the
            // whole service, while Invoke still decides call by call.
            bool hasCacheAttribute = implType.GetMethods(BindingFlags.Instance | BindingFlags.Public)
                                             .Any(m => m.GetCustomAttribute<CacheableAttribute>() is not null ||
                                                       m.GetCustomAttribute<
                                                           DeepCacheableAttribute>() is not null) ||
                                     implType.GetInterfaces()
                                             .SelectMany(i => i.GetMethods())
                                             .Any(m => m.GetCustomAttribute<CacheableAttribute>() is not null ||
                                                       m.GetCustomAttribute<
                                                           DeepCacheableAttribute>() is not null);

            if(hasCacheAttribute == false)
                continue; // Don't proxy services without caching attributes
            
            //Find the main interface to proxy
            Type? serviceInterface = descriptor.ServiceType.IsInterface
                ? descriptor.ServiceType
                : implType.GetInterfaces()
                          .FirstOrDefault();

            // When the registration was under a class, the first interface from GetInterfaces gets
            // the proxy, and the original class service type stays registered only if it equals
            // the implementation type.
            if(serviceInterface is null)
                continue; // No interface to proxy against

            // Remove the original registration
            services.Remove(descriptor);

            // Re-register the actual Implementation Type so the Proxy can grab it
            // We use the exact same lifetime as the original descriptor
            services.Add(new ServiceDescriptor(implType, implType, descriptor.Lifetime));

            // Register the Proxy for the Interface
            services.Add(new ServiceDescriptor(serviceInterface,
                                               provider =>
                                               {
                                                   // Resolve the actual implementation
                                                   var target = provider.GetRequiredService(implType);
                                                   // Resolve the cache
                                                   var cache = provider.GetRequiredService<Microsoft.Extensions.Caching.Memory.IMemoryCache>();

                                                   // Create the DispatchProxy wrapping the implementation
                                                   var proxyType   = typeof(CacheProxy<>).MakeGenericType(serviceInterface);
                                                   // The proxy type is built at resolution time by
                                                   // closing CacheProxy<> over the interface and
                                                   // calling its static Create through reflection. The
                                                   // implementation comes from the same provider, so
                                                   // with a scoped or transient lifetime each
                                                   // resolution wraps a fresh instance.
                                                   var createMethod = proxyType.GetMethod(nameof(CacheProxy<>.Create), 
                                                       BindingFlags.Public | BindingFlags.Static);
                                                   
                                                   // The implementation registered as itself can also
                                                   // be resolved directly, and that instance bypasses
                                                   // caching.
                                                   return createMethod!.Invoke(null, new object[] { target, cache });
                                               }, descriptor.Lifetime)
                              );
        }

        return services;
    }
}
