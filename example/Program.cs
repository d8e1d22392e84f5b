/*
 * The library's example. It plays the host: registers a service with cached methods, then MediatR
 * and AddCachedService, and shows which calls the cache answers; then it stores, replaces and
 * removes items in a partner's and a warehouse's Mongo cache.
 */
using CacheManager;
using CacheManager.Interfaces;
using CacheManager.Services;
using Galdelin.Kiosk.Common.Notifications;
using MediatR;
using Microsoft.Extensions.DependencyInjection;

// The service is registered before AddCachedService. MediatR scans the assembly holding
// MemoryCacheService so that the ServicesUpdated published near the end finds a handler. Each real
// run of PriceService prints an indented line, so a call the cache answers shows only its result
// line. The Mongo part needs no provider and builds its stores directly.
var services = new ServiceCollection();
services.AddSingleton<IPriceService, PriceService>();
services.AddMediatR(config => config.RegisterServicesFromAssembly(typeof(MemoryCacheService).Assembly));
services.AddCachedService();
var provider = services.BuildServiceProvider();

var prices = provider.GetRequiredService<IPriceService>();
Console.WriteLine($"Price(X1) = {prices.Price("X1")}");
Console.WriteLine($"Price(X1) = {prices.Price("X1")}  (from the cache)");
Console.WriteLine($"Price(X2) = {prices.Price("X2")}");
Console.WriteLine($"PriceAsync(X1) = {await prices.PriceAsync("X1")}");
Console.WriteLine($"PriceAsync(X1) = {await prices.PriceAsync("X1")}  (from the cache)");

var quote = prices.Quote("X1");
// Resolving the concrete PriceService gives the instance behind IPriceService, so LastQuote holds
// what the service itself returned. With DeepCacheable the caller gets a copy, so this comparison
// prints False.
var returned = provider.GetRequiredService<PriceService>().LastQuote;
Console.WriteLine($"Quote(X1) = {quote.Model} at {quote.Price}; the object the service returned: {ReferenceEquals(quote, returned)}");

provider.GetRequiredService<IMemoryCacheService>().ClearCache();
Console.WriteLine($"After ClearCache: Price(X1) = {prices.Price("X1")}");
await provider.GetRequiredService<IMediator>().Publish(new ServicesUpdated());
Console.WriteLine($"After ServicesUpdated: Price(X1) = {prices.Price("X1")}");

// Both stores are ManageCache objects told apart only by their constructor arguments; one store's
// Remove leaves the other's items, as ManageCacheTests checks.
foreach(var (name, store) in new (string, ICacheManager)[] { ("Partner 7", new ManageCache(1, 7)), ("Warehouse 5", new ManageCache(1, 0, 5)) })
{
    store.Set(CacheConstant.PricingDetails, new[] { new Quote("X1", 120m), new Quote("X2", 95m) });
    Console.WriteLine($"{name}: {store.Get<string>(CacheConstant.PricingDetails)}");
    store.Set(CacheConstant.PricingDetails, new[] { new Quote("X3", 210m) });
    Console.WriteLine($"{name}, replaced: {store.Get<string>(CacheConstant.PricingDetails)}");
    store.Remove();
    Console.WriteLine($"{name}, after Remove: {store.Get<string>(CacheConstant.PricingDetails)}");
}

public record Quote(string Model, decimal Price);

public interface IPriceService
{
    [Cacheable(5)]
    decimal Price(string model);

    [Cacheable(5)]
    Task<decimal> PriceAsync(string model);

    [DeepCacheable(5)]
    Quote Quote(string model);
}

public class PriceService : IPriceService
{
    public Quote? LastQuote { get; private set; }

    public decimal Price(string model)
    {
        Console.WriteLine($"  the service prices {model}");
        // The digits after the first character are multiplied by 60, so X1 gives 60 and X2 gives
        // 120; a model with no number there makes decimal.Parse throw.
        return decimal.Parse(model[1..]) * 60m;
    }

    public Task<decimal> PriceAsync(string model) => Task.FromResult(Price(model));

    public Quote Quote(string model) => LastQuote = new Quote(model, Price(model));
}
