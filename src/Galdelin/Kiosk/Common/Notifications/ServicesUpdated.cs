/*
 * Published by the host when its services change; MemoryCacheService handles it by emptying the
 * cache.
 */
using MediatR;

namespace Galdelin.Kiosk.Common.Notifications;

public class ServicesUpdated : INotification;
