/*
 * A partner's and a warehouse's cache in MongoDB through ICacheManager, against the
 * MongoDB stand-in that stubs/with-mongo.sh starts.
 */
using Xunit;

namespace CacheManager.Tests;

/// <summary>
/// Both stores use id 41 and the same CacheConstant key, so only the constructor's argument
/// positions keep the partner's items apart from the warehouse's. Get&lt;string&gt; yields the
/// stored array as JSON text, and Quote lets the same items come back as typed records.
/// </summary>
public record Quote(string Model, int Price);

public class ManageCacheTests
{
    [Fact]
    public void SetGetReplaceAndRemoveKeepPartnerAndWarehouseApart()
    {
        ICacheManager partner   = new ManageCache(1, 41);
        ICacheManager warehouse = new ManageCache(1, 0, 41);

        partner.Set(CacheConstant.PricingDetails, new[] { new { Model = "X1", Price = 60 }, new { Model = "X2", Price = 120 } });
        warehouse.Set(CacheConstant.PricingDetails, new[] { new { Model = "W1", Price = 5 } });
        Assert.Equal("""[{ "Model" : "X1", "Price" : 60 }, { "Model" : "X2", "Price" : 120 }]""",
                     partner.Get<string>(CacheConstant.PricingDetails));

        // A second Set replaces the partner's items instead of appending to them.
        partner.Set(CacheConstant.PricingDetails, new[] { new { Model = "X3", Price = 180 } });
        Assert.Equal("""[{ "Model" : "X3", "Price" : 180 }]""", partner.Get<string>(CacheConstant.PricingDetails));

        // Remove returns true. Afterwards Get gives "[]" rather than null, while the warehouse's
        // items stay.
        Assert.True(partner.Remove());
        Assert.Equal("[]", partner.Get<string>(CacheConstant.PricingDetails));
        Assert.Equal("""[{ "Model" : "W1", "Price" : 5 }]""", warehouse.Get<string>(CacheConstant.PricingDetails));
        Assert.Equal([new Quote("W1", 5)], warehouse.Get<Quote[]>(CacheConstant.PricingDetails));
        warehouse.Remove();
    }
}
