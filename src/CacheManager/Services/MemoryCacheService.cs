/*
 * Empties the whole shared memory cache when asked. As a MediatR handler, it also empties it
 * whenever ServicesUpdated is published, so results from before an update are not served.
 */
using CacheManager.Extensions;
using CacheManager.Interfaces;
using MediatR;
using Serilog;

namespace CacheManager.Services;

using Galdelin.Kiosk.Common.Notifications;
using Microsoft.Extensions.Caching.Memory;

public class MemoryCacheService(IMemoryCache memoryCache) : IMemoryCacheService,
                                                            INotificationHandler<ServicesUpdated>
{
    public void ClearCache() => memoryCache.ClearAll();

    public Task Handle(ServicesUpdated notification, CancellationToken cancellationToken)
    {
        ClearCache();
        return Task.CompletedTask;
    }
}
