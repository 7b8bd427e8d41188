/*
 * Runs the product and product performance services against the shared MongoDB database.
 * InitializeAsync builds a fresh host, drops each collection these tests read and seeds five
 * products, four for account 7 and one for account 8. Only the kettle gets variants, an attribute,
 * tier prices, a tag, stock, media, a navigation item and a route. The tests check that site
 * product bundles gather those related records, that reads come from a cache, and how
 * recommendations rank active products by purchase history and performance.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common;
using TorroZo.Common.Inventory;
using TorroZo.Common.Products;
using TorroZo.Common.Sites;
using TorroZo.Common.Storage;
using TorroZo.Common.Tags;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Products;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>
/// xUnit runs classes of one collection one after another, so the drops and seeds below do not race
/// with other classes in the "db" collection.
/// </summary>
[Collection("db")]
public class ProductsTests : IAsyncLifetime
{
    /// <summary>
    /// SiteId matches the seeded navigation item and route; AccountId owns four of the five
    /// products.
    /// </summary>
    private const long SiteId = 11, AccountId = 7;
    private WebApplication _app = null!;
    private DbCentre _db = null!;

    private T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();

    /// <summary>
    /// Inserts run concurrently through Task.WhenAll, so no test may rely on the order in which
    /// items were seeded.
    /// </summary>
    private Task Seed<T>(params T[] items) => Task.WhenAll(items.Select(i => _db.GetQuery<T>().InsertOneAsync(i)));

    public async Task InitializeAsync()
    {
        _app = TestHost.Build();
        _db = Get<DbCentre>();
        // Collection names come from MongoDbCentre.GetCollectionName, so the drops hit the
        // collections the services read, and nothing from an earlier test or run is read back.
        foreach (var type in new[] { typeof(Product), typeof(ProductVariant), typeof(ProductAttributeValue), typeof(TierPrice),
                     typeof(ProductPerformance), typeof(CustomerOrder), typeof(ProductTag), typeof(ProductStockLevel), typeof(ProductMedia),
                     typeof(OSiteNavigationItem), typeof(SiteRoute) })
            await _db.Database.DropCollectionAsync(MongoDbCentre.GetCollectionName(type));

        // Other records point to products through ProductId, which matches LegacyId here. Old lamp
        // is inactive, and product 5 belongs to account 8.
        await Seed(new Product { LegacyId = 1, AccountId = AccountId, Name = "Kettle", ProductCategoryId = 10, BrandName = "Acme" },
            new Product { LegacyId = 2, AccountId = AccountId, Name = "Toaster", ProductCategoryId = 10, BrandName = "Acme", IsEndProduct = true },
            new Product { LegacyId = 3, AccountId = AccountId, Name = "Sofa", ProductCategoryId = 20, BrandName = "Zed", IsEndProduct = true },
            new Product { LegacyId = 4, AccountId = AccountId, Name = "Old lamp", ProductCategoryId = 10, Status = EntityStatus.Inactive },
            new Product { LegacyId = 5, AccountId = 8, Name = "Other shop's chair", ProductCategoryId = 30 });
        await Seed(new ProductVariant { ProductId = 1, AccountId = AccountId, Name = "Red" }, new ProductVariant { ProductId = 1, AccountId = AccountId, Name = "Blue" });
        await Seed(new ProductAttributeValue { ProductId = 1, AttributeName = "Volume", Value = "1.7 l" });
        // The kettle gets two selling prices and one cost price; the test expects 20 then 18,
        // which matches ascending minimum quantity with the cost price left out.
        await Seed(new TierPrice { ProductId = 1, PricePurpose = PricePurpose.Selling, MinimumQuantity = 10, Price = 18m },
            new TierPrice { ProductId = 1, PricePurpose = PricePurpose.Selling, MinimumQuantity = 1, Price = 20m },
            new TierPrice { ProductId = 1, PricePurpose = PricePurpose.Cost, MinimumQuantity = 1, Price = 9m });
        // Old lamp has the highest sales, views and stars, so the recommendation tests show that
        // an inactive product is dropped however well it performs.
        await Seed(new ProductPerformance { ProductId = 1, SalesCount = 50, WebViewCount = 900, AverageStars = 4.5, TotalReviews = 12 },
            new ProductPerformance { ProductId = 2, SalesCount = 5, WebViewCount = 100 },
            new ProductPerformance { ProductId = 4, SalesCount = 500, WebViewCount = 5000, AverageStars = 5, TotalReviews = 90 });
        await Seed(new ProductTag { ProductId = 1, TagId = 31, Name = "kitchen" });
        await Seed(new ProductStockLevel { ProductId = 1, AccountId = AccountId, Quantity = 4 });
        await Seed(new ProductMedia { ProductId = 1, FileItemId = DbObjectId.NewId(), DisplayOrder = 1 });
        // This item lists products 1 and 2, so it becomes the kettle's single category.
        await Seed(new OSiteNavigationItem { LegacyId = 70, SiteId = SiteId, Title = "Kitchen", ProductIds = [1, 2] });
        await Seed(new SiteRoute { LegacyId = 80, SiteId = SiteId, ProductId = 1, UrlExpression = "/kitchen/kettle" });
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    [Fact]
    public async Task SiteProductsComeWithEverythingTheirPageShows()
    {
        var products = Get<ProductService>();

        // Product 5 is asked for but belongs to account 8, so only Kettle and Toaster come back.
        var list = await products.GetSiteProductsAsync(new SiteProductQuery { SiteId = SiteId, AccountId = AccountId, ProductIds = [1, 2, 5] });
        // Only product 1 is asked for, with no account id, and the single result carries every
        // related collection checked below.
        var kettle = await products.GetSiteProductAsync(new SiteProductQuery { SiteId = SiteId, ProductIds = [1] });

        Assert.Equal(["Kettle", "Toaster"], list.Select(p => p.Product!.Name).OrderBy(n => n));
        // the account's list, cached under a plain product query, does not stand in for the same query without an account
        Assert.Equal([1L, 2L, 5L], (await products.GetProductsAsync(new ProductQuery { ProductIds = [1, 2, 5] })).Select(p => p.LegacyId).Order());
        Assert.Equal("1.7 l", Assert.Single(kettle.AttributeValues!).Value);
        Assert.Equal("Kitchen", Assert.Single(kettle.Categories!).Title);
        Assert.Single(kettle.Media!);
        Assert.Equal([20m, 18m], kettle.Prices!.Select(p => p.Price));
        Assert.Equal("/kitchen/kettle", Assert.Single(kettle.Routes!).UrlExpression);
        Assert.Equal(4, Assert.Single(kettle.StockLevels!).Quantity);
        Assert.Equal(31, Assert.Single(kettle.Tags!).TagId);
        Assert.Equal(2, kettle.Variants!.Count);
        Assert.Equal(50, kettle.Performance!.SalesCount);
        // A product with no variants gets an empty list rather than null.
        Assert.Empty(list.Single(p => p.Product!.LegacyId == 2).Variants!);
        // A query without a site id is refused with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => products.GetSiteProductsAsync(new SiteProductQuery()));
    }

    [Fact]
    public async Task ReadsAreServedFromTheCacheWithinTheExpiry()
    {
        var products = Get<ProductService>();
        Assert.Equal("Kettle", (await products.GetProductAsync(1)).Name);

        // The name is changed directly in the database, bypassing the service, so nothing tells
        // its cache.
        await _db.GetQuery<Product>().Where(p => p.LegacyId == 1).Set(p => p.Name, "Renamed").UpdateAsync();

        Assert.Equal("Kettle", (await products.GetProductAsync(1)).Name);
    }

    [Fact]
    public async Task RecommendedSiteProductsKeepTheEnginesRankingAndNoIdsMatchNothing()
    {
        // Customer 501 buys the toaster once, and the toaster's sales and views are then raised
        // well above the kettle's.
        await Seed(new CustomerOrder { CustomerId = 501, CreatedOnUtc = DateTime.UtcNow, OrderItems = [new CustomerOrderItem { ProductId = 2, Quantity = 1 }] });
        await _db.GetQuery<ProductPerformance>().Where(p => p.ProductId == 2).Set(p => p.SalesCount, 900).Set(p => p.WebViewCount, 9000).UpdateAsync();
        var products = Get<ProductService>();

        var ranked = await products.GetRecommendedProductsAsync(new SiteProductQuery { SiteId = SiteId, AccountId = AccountId, CustomerId = 501 });
        var site = await products.GetRecommendedSiteProductsAsync(new SiteProductQuery { SiteId = SiteId, AccountId = AccountId, CustomerId = 501 });

        // The ranking holds exactly these two products, Toaster before Kettle, and the site
        // version must keep that order.
        Assert.Equal(["Toaster", "Kettle"], ranked.Select(p => p.Name));
        Assert.Equal(ranked.Select(p => p.Name), site.Select(p => p.Product!.Name));
        // An empty id list matches no product rather than every product; the performance service
        // behaves the same way.
        Assert.Empty(await products.GetProductsAsync(new ProductQuery { ProductIds = [] }));
        Assert.Empty(await Get<ProductPerformanceService>().GetProductPerformancesAsync(new ProductQuery { ProductIds = [] }));
    }

    [Fact]
    public async Task RecommendationsFollowTheCustomersPurchaseHistory()
    {
        await Seed(new CustomerOrder
        {
            CustomerId = 501, CreatedOnUtc = DateTime.UtcNow.AddDays(-3), OrderTotal = 40m,
            OrderItems = [new CustomerOrderItem { ProductId = 2, Quantity = 2, UnitPriceExclTax = 20m }]
        }, new CustomerOrder
        {
            CustomerId = 501, CreatedOnUtc = DateTime.UtcNow.AddDays(-1), OrderTotal = 20m,
            OrderItems = [new CustomerOrderItem { ProductId = 2, Quantity = 1, UnitPriceExclTax = 20m }]
        });

        // Both orders are for the toaster; Kettle shares its category and brand, while Sofa shares
        // neither.
        var personal = await Get<ProductService>().GetRecommendedProductsAsync(new ProductQuery { CustomerId = 501 });
        var general = await Get<ProductService>().GetRecommendedProductsAsync(new ProductQuery());

        Assert.Contains(personal, p => p.Name == "Kettle");
        Assert.DoesNotContain(personal, p => p.Name == "Sofa");
        Assert.DoesNotContain(personal, p => p.Status != EntityStatus.Active);
        // Without a customer, Kettle leads on sales, and Old lamp, higher still, is left out
        // because it is inactive.
        Assert.Equal("Kettle", general[0].Name);
        Assert.DoesNotContain(general, p => p.Name == "Old lamp");
    }
}
