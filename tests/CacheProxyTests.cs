/*
 * Result caching through AddCachedService and CacheProxy, the Task<T> path,
 * DeepCacheable copies and emptying the cache; then the rules they rest on.
 */
using CacheManager;
using CacheManager.Interfaces;
using CacheManager.Services;
using Galdelin.Kiosk.Common.Notifications;
using MediatR;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace CacheManager.Tests;

/// <summary>
/// xUnit builds a new CacheProxyTests for each test, so each test gets its own provider and a
/// Pricing whose Calls starts at 0. Calls go through the IPricing that AddCachedService puts in
/// front of Pricing, and Calls is read on the concrete Pricing, which resolves to the same
/// instance; a count that does not rise means the cache answered. Box gives DeepCacheable a
/// two-level object to copy and gives Lookup an argument compared by its contents.
/// </summary>
public class Box
{
    public int   Value;
    public Box?  Next;
}

public interface IPricing
{
    [Cacheable(5)]
    int Price(int model);

    [Cacheable(5)]
    long Price(long model);

    [Cacheable(5, CacheUnit.Hours)]
    Task<int> PriceAsync(int model);

    [DeepCacheable(5)]
    Box Make(int value);

    [DeepCacheable(5)]
    Task<Box> MakeAsync(int value);

    [Cacheable(5)]
    int Lookup(Box filter, CancellationToken token);

    int Plain(int model);

    int MarkedOnClass(int model);

    [Cacheable(5)]
    int Fail(int model);

    [Cacheable(5)]
    Task<int> FailAsync(int model);
}

public class Pricing : IPricing
{
    /// <summary>
    /// Raised by every real run of Price(int), Fail and FailAsync, including Price runs reached
    /// through PriceAsync, Lookup, Plain and MarkedOnClass.
    /// </summary>
    public int  Calls;
    public Box? Made;

    public int Price(int model)
    {
        Calls++;
        return model * 10;
    }

    public long Price(long model) => model;

    public Task<int> PriceAsync(int model) => Task.FromResult(Price(model));

    /// <summary>
    /// Made keeps the object the service itself returned, so tests can check that the caller got a
    /// different one.
    /// </summary>
    public Box Make(int value) => Made = new Box { Value = value, Next = new Box { Value = value + 1 } };

    public Task<Box> MakeAsync(int value) => Task.FromResult(Make(value));

    public int Lookup(Box filter, CancellationToken token) => Price(filter.Value);

    public int Plain(int model) => Price(model);

    [Cacheable(5)]
    public int MarkedOnClass(int model) => Price(model);

    public int Fail(int model)
    {
        Calls++;
        throw new InvalidOperationException();
    }

    public Task<int> FailAsync(int model)
    {
        Calls++;
        return Task.FromException<int>(new InvalidOperationException());
    }
}

public class CacheProxyTests
{
    readonly ServiceProvider provider;
    readonly IPricing        pricing;
    readonly Pricing         service;

    public CacheProxyTests()
    {
        var services = new ServiceCollection();
        services.AddSingleton<IPricing, Pricing>();
        services.AddMediatR(config => config.RegisterServicesFromAssembly(typeof(MemoryCacheService).Assembly));
        services.AddCachedService();
        provider = services.BuildServiceProvider();
        pricing  = provider.GetRequiredService<IPricing>();
        service  = provider.GetRequiredService<Pricing>();
    }

    [Fact]
    public void RepeatCallIsServedFromTheCacheAndOtherArgumentsRunTheService()
    {
        Assert.Equal(10, pricing.Price(1));
        Assert.Equal(10, pricing.Price(1));
        Assert.Equal(1, service.Calls);
        Assert.Equal(20, pricing.Price(2));
        Assert.Equal(2, service.Calls);
    }

    [Fact]
    public async Task TaskResultIsServedFromTheCache()
    {
        Assert.Equal(10, await pricing.PriceAsync(1));
        Assert.Equal(10, await pricing.PriceAsync(1));
        // PriceAsync reaches Price, which counts, so Calls at 1 after two awaits means the second
        // result came from the cache.
        Assert.Equal(1, service.Calls);
        Assert.Equal(20, await pricing.PriceAsync(2));
        Assert.Equal(2, service.Calls);
    }

    [Fact]
    public async Task DeepCacheableHandsOutCopies()
    {
        var box = pricing.Make(1);
        Assert.NotSame(service.Made, box);
        Assert.NotSame(service.Made!.Next, box.Next);
        Assert.Equal(2, box.Next!.Value);
        // Changing the copy's nested Box does not reach the cached value: the next Make(1) still
        // has 2 in Next.Value.
        box.Next.Value = 9;
        Assert.Equal(2, pricing.Make(1).Next!.Value);

        var first = await pricing.MakeAsync(5);
        var again = await pricing.MakeAsync(5);
        Assert.NotSame(service.Made, first);
        // Two awaits of the same cached call give different objects, so Task<Box> results are
        // copied on the way out too.
        Assert.NotSame(first, again);
        Assert.Equal(5, again.Value);
    }

    [Fact]
    public async Task ClearCacheAndServicesUpdatedEmptyTheCache()
    {
        pricing.Price(1);
        // ClearCache and the ServicesUpdated notification each make the next Price(1) run again,
        // raising Calls from 1 to 2 and then to 3.
        provider.GetRequiredService<IMemoryCacheService>().ClearCache();
        pricing.Price(1);
        Assert.Equal(2, service.Calls);

        await provider.GetRequiredService<IMediator>().Publish(new ServicesUpdated());
        pricing.Price(1);
        Assert.Equal(3, service.Calls);
    }

    [Fact]
    public void KeyLeavesOutCancellationTokensKeysObjectsByStateAndTellsOverloadsApart()
    {
        using var source = new CancellationTokenSource();
        // Two separate Box objects with Value 1 and different tokens count once, because the token
        // is left out of the key and the Box is keyed by its state; Value 2 then misses.
        pricing.Lookup(new Box { Value = 1 }, CancellationToken.None);
        pricing.Lookup(new Box { Value = 1 }, source.Token);
        Assert.Equal(1, service.Calls);

        pricing.Lookup(new Box { Value = 2 }, source.Token);
        Assert.Equal(2, service.Calls);

        Assert.Equal(10, pricing.Price(1));
        // Price(1) was just cached as 10; getting 1 for Price(1L) shows the overload is part of
        // the key.
        Assert.Equal(1L, pricing.Price(1L));
    }

    [Fact]
    public void UnmarkedMethodRunsEveryTimeAndAnAttributeOnTheClassCounts()
    {
        // Plain has no attribute anywhere and runs both times; MarkedOnClass, marked only on
        // Pricing, runs only the first time, so Calls ends at 3.
        pricing.Plain(1);
        pricing.Plain(1);
        Assert.Equal(2, service.Calls);

        pricing.MarkedOnClass(1);
        pricing.MarkedOnClass(1);
        Assert.Equal(3, service.Calls);
    }

    [Fact]
    public async Task FailingServiceRunsOnceAndItsOwnExceptionReachesTheCaller()
    {
        // Assert.Throws needs the exact type, so the service's InvalidOperationException must come
        // through unwrapped, and Calls shows each failing call ran the service once.
        Assert.Throws<InvalidOperationException>(() => pricing.Fail(1));
        Assert.Equal(1, service.Calls);

        await Assert.ThrowsAsync<InvalidOperationException>(() => pricing.FailAsync(1));
        Assert.Equal(2, service.Calls);
    }

    [Theory]
    [InlineData(CacheUnit.Minutes, 2)]
    [InlineData(CacheUnit.Hours, 2 * 60)]
    [InlineData(CacheUnit.Days, 2 * 24 * 60)]
    public void DurationFollowsTheUnit(CacheUnit unit, int minutes)
    {
        // For an amount of 2, Minutes gives 2, Hours gives 2 × 60 = 120 and Days gives 2 × 24 × 60
        // = 2880 minutes.
        Assert.Equal(TimeSpan.FromMinutes(minutes), new CacheableAttribute(2, unit).Duration);
    }

    [Fact]
    public void UnknownUnitThrows()
    {
        // A unit value the constructor does not handle throws ArgumentOutOfRangeException at
        // construction, before Duration is ever read.
        Assert.Throws<ArgumentOutOfRangeException>(() => new CacheableAttribute(2, (CacheUnit)9));
    }
}
