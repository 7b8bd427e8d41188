/*
 * Integration tests for a merchant's product catalogue and the services around it: product search
 * and CRUD, brands, prices, performance figures, recommendations, search tracking and suggestions,
 * and product data sync. Every test starts from dropped collections and a seeded catalogue: one
 * merchant with five products across two categories (one featured, one stock-controlled, one
 * inactive) and another merchant's product sharing a SKU, plus performance records for three of
 * the merchant's products and the other merchant's product. Services are resolved from a test host
 * and their results are compared in order, so each assertion also fixes the sort each service
 * applies.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common;
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Biz.Search;
using TorroZo.Common.Websites;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Biz.Products;
using TorroZo.Services.Biz.Products.Engines;
using TorroZo.Services.Biz.Products.Strategies;
using TorroZo.Services.Biz.Search;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>
/// Runs one test at a time with the other database tests, because they drop and seed the same
/// collections.
/// </summary>
[Collection("db")]
public class BizProductsTests : IAsyncLifetime
{
    /// <summary>
    /// Static, so the ids stay the same across tests; the Customer id has no customer record behind
    /// it.
    /// </summary>
    private static readonly DbObjectId Merchant = DbObjectId.NewId(), Other = DbObjectId.NewId(), Customer = DbObjectId.NewId(),
        Footwear = DbObjectId.NewId(), Kitchen = DbObjectId.NewId(), Variant = DbObjectId.NewId();
    private WebApplication _app = null!;
    private DbCentre _db = null!;
    /// <summary>
    /// Set in InitializeAsync; the tests read their Id values after seeding.
    /// </summary>
    private Product _running = null!, _trail = null!, _polish = null!, _kettle = null!, _boots = null!;

    private T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();

    /// <summary>
    /// Inserts the items one at a time, in the order given.
    /// </summary>
    private async Task Seed<T>(params T[] items)
    {
        foreach (var item in items)
            await _db.GetQuery<T>().InsertOneAsync(item);
    }

    /// <summary>
    /// Keeps result order so assertions check ordering as well as membership.
    /// </summary>
    private static List<string> Names(IEnumerable<Product> products) => products.Select(p => p.Name).ToList();

    public async Task InitializeAsync()
    {
        _app = TestHost.Build();
        _db = Get<DbCentre>();
        // The brand tag collection is dropped too, so brand tests start with no brands.
        foreach (var type in new[] { typeof(Product), typeof(ProductCategory), typeof(ProductPerformance), typeof(Price), typeof(Tag<BrandData>),
                     typeof(SearchHistory), typeof(SearchSuggestion), typeof(TrendingSearch) })
            await _db.Database.DropCollectionAsync(MongoDbCentre.GetCollectionName(type));

        // The brand is embedded in the two shoe products, and the sync test later checks that it
        // is kept.
        var acme = new Tag<BrandData> { Id = DbObjectId.NewId(), Name = "Acme", TagData = new BrandData { FullName = "Acme Ltd" } };
        // Roles of the seed: the running shoes are the only featured product, the polish is the
        // only one whose short description mentions leather, the kettle is the only
        // stock-controlled one, and the boots are inactive.
        _running = new Product { OwnerMerchantId = Merchant, Name = "Running Shoes", Sku = "SH-1", ProductCategoryId = Footwear, Brand = acme, IsFeatured = true };
        _trail = new Product { OwnerMerchantId = Merchant, Name = "Trail Shoes", Sku = "SH-2", ProductCategoryId = Footwear, Brand = acme };
        _polish = new Product { OwnerMerchantId = Merchant, Name = "Shoe Polish", Sku = "PO-1", ProductCategoryId = Footwear, ShortDescription = "Keeps leather supple" };
        _kettle = new Product { OwnerMerchantId = Merchant, Name = "Kettle", Sku = "KT-1", ProductCategoryId = Kitchen, StockControlEnabled = true };
        _boots = new Product { OwnerMerchantId = Merchant, Name = "Old Boots", Sku = "OB-1", ProductCategoryId = Footwear, Status = EntityStatus.Inactive };
        // Reuses SKU "SH-1" under the other merchant, so scoping by merchant can be checked.
        var elsewhere = new Product { OwnerMerchantId = Other, Name = "Shoes elsewhere", Sku = "SH-1", ProductCategoryId = Footwear };
        await Seed(_running, _trail, _polish, _kettle, _boots, elsewhere);
        await Seed(new ProductCategory { Id = Footwear, OwnerMerchantId = Merchant, Name = "Footwear" },
            new ProductCategory { Id = Kitchen, OwnerMerchantId = Merchant, Name = "Kitchen" });
        var now = DateTime.UtcNow;
        // The inactive boots have the highest figures and the other merchant's product even higher
        // ones, so any filter by status or merchant shows up in the rankings; the trail shoes and
        // polish have no performance record.
        await Seed(
            new ProductPerformance { ProductId = _running.Id, Overview = new() { SalesCount = 50, WebViewCount = 900, AverageStars = 4.5, TotalReviews = 12, LastSaleOnUtc = now.AddDays(-1), LastWebViewOnUtc = now.AddHours(-1) } },
            new ProductPerformance { ProductId = _kettle.Id, Overview = new() { SalesCount = 5, WebViewCount = 100, AverageStars = 3, TotalReviews = 2, LastSaleOnUtc = now.AddDays(-10), LastWebViewOnUtc = now.AddDays(-2) } },
            new ProductPerformance { ProductId = _boots.Id, Overview = new() { SalesCount = 500, WebViewCount = 5000, AverageStars = 5, TotalReviews = 90, LastSaleOnUtc = now, LastWebViewOnUtc = now } },
            new ProductPerformance { ProductId = elsewhere.Id, Overview = new() { SalesCount = 999, WebViewCount = 9999, LastWebViewOnUtc = now } });
    }

    /// <summary>
    /// Disposing the host releases the services it created for this test.
    /// </summary>
    public async Task DisposeAsync() => await _app.DisposeAsync();

    // ---------- catalogue ----------

    [Fact]
    public async Task SearchCountsAndPagesTheMerchantsMatches()
    {
        // Resolved once per test from this test's host.
        var products = Get<ProductService>();

        // Upper-case "SHOE" matches three product names, so 3 results at 2 per page give 2 pages;
        // the boots and the other merchant's product do not match.
        var page1 = await products.SearchProductsAsync(new ProductSearchParams { Search = "SHOE", PageSize = 2 }, Merchant);
        var page2 = await products.SearchProductsAsync(new ProductSearchParams { Search = "shoe", PageSize = 2, Page = 2 }, Merchant);
        var footwearDesc = await products.SearchProductsAsync(new ProductSearchParams { CategoryId = Footwear, SortOrder = "desc" }, Merchant);

        Assert.Equal((3, 2), (page1.TotalCount, page1.TotalPages));
        // Default order is by name ascending.
        Assert.Equal(["Running Shoes", "Shoe Polish"], Names(page1.Items));
        Assert.Equal(["Trail Shoes"], Names(page2.Items));
        // A category filter with descending order includes the inactive boots, so this search does
        // not filter by status.
        Assert.Equal(["Trail Shoes", "Shoe Polish", "Running Shoes", "Old Boots"], Names(footwearDesc.Items));
        // SKU matching ignores case.
        Assert.Equal(["Kettle"], Names((await products.SearchProductsAsync(new ProductSearchParams { Search = "kt-1" }, Merchant)).Items));
        // Text search also looks at the short description.
        Assert.Equal(["Shoe Polish"], Names((await products.SearchProductsAsync(new ProductSearchParams { Search = "LEATHER" }, Merchant)).Items));
        // Filters on the stock-control flag alone.
        Assert.Equal(["Kettle"], Names((await products.SearchProductsAsync(new ProductSearchParams { StockControlEnabled = true }, Merchant)).Items));
    }

    [Fact]
    public async Task ReadsByIdSkuCategoryFeaturedAndSiteList()
    {
        var products = Get<ProductService>();
        var website = DbObjectId.NewId();

        // Both categories are requested, yet the expected list has no kitchen product and does
        // include the inactive boots, in name order.
        var site = await products.GetSiteProductsAsync(new SiteProductQuery { OwnerMerchantId = Merchant, WebsiteId = website, CategoryIds = [Footwear, Kitchen] });

        Assert.Equal("Running Shoes", (await products.GetByIdAsync(_running.Id, Merchant))!.Name);
        // A product read by id through another merchant comes back null.
        Assert.Null(await products.GetByIdAsync(_running.Id, Other));
        Assert.Equal("Trail Shoes", (await products.GetBySkuAsync("SH-2", Merchant))!.Name);
        Assert.Equal(["Kettle"], Names(await products.GetByCategoryIdAsync(Kitchen, Merchant)));
        Assert.Equal(["Running Shoes"], Names(await products.GetFeaturedAsync(Merchant)));
        Assert.Equal(["Old Boots", "Running Shoes", "Shoe Polish", "Trail Shoes"], site.Select(s => s.Product!.Name));
        // Each entry carries the requested website id and a product id that matches its embedded
        // product.
        Assert.All(site, s => Assert.True(s.WebsiteId == website && s.ProductId == s.Product!.Id));
    }

    [Fact]
    public async Task CreateUpdateAndDelete()
    {
        var products = Get<ProductService>();

        // Creation assigns an id and a current CreatedOnUtc.
        var created = await products.CreateAsync(new CreateProductDto { Name = "Sandals", Sku = "SA-1", ProductCategoryId = Footwear }, Merchant);
        // The update gives no category, and the stored product then has none, so an update
        // overwrites the category rather than keeping the old value.
        var updated = await products.UpdateAsync(created.Id, new UpdateProductDto { Name = "Beach Sandals", Sku = "SA-1" }, Merchant);

        Assert.False(created.Id.IsEmpty);
        Assert.True(created.CreatedOnUtc > DateTime.UtcNow.AddMinutes(-1));
        Assert.NotNull(updated!.UpdatedOnUtc);
        var stored = (await products.GetBySkuAsync("SA-1", Merchant))!;
        Assert.Equal(("Beach Sandals", (DbObjectId?)null), (stored.Name, stored.ProductCategoryId));
        // Updating under another merchant returns null and changes nothing.
        Assert.Null(await products.UpdateAsync(created.Id, new UpdateProductDto { Name = "x" }, Other));
        Assert.True(await products.DeleteAsync(created.Id, Merchant));
        Assert.Null(await products.GetByIdAsync(created.Id, Merchant));
        // A second delete of the same product reports false.
        Assert.False(await products.DeleteAsync(created.Id, Merchant));
    }

    [Fact]
    public async Task SkuMustBeUniquePerMerchantWhenNotBlank()
    {
        var products = Get<ProductService>();

        // A SKU already used by the same merchant is refused both on create and on update of a
        // different product.
        await Assert.ThrowsAsync<InvalidOperationException>(() => products.CreateAsync(new CreateProductDto { Name = "Copy", Sku = "SH-1" }, Merchant));
        await Assert.ThrowsAsync<InvalidOperationException>(() => products.UpdateAsync(_kettle.Id, new UpdateProductDto { Name = "Kettle", Sku = "SH-1" }, Merchant));
        // Keeping the product's own SKU on update is allowed.
        Assert.NotNull(await products.UpdateAsync(_kettle.Id, new UpdateProductDto { Name = "Steel Kettle", Sku = "KT-1" }, Merchant));
        // Blank SKUs are not checked for uniqueness, so two products may both have one.
        await products.CreateAsync(new CreateProductDto { Name = "No SKU 1", Sku = " " }, Merchant);
        await products.CreateAsync(new CreateProductDto { Name = "No SKU 2", Sku = " " }, Merchant);
        // The same SKU may be reused under another merchant.
        Assert.Equal("Other", (await products.CreateAsync(new CreateProductDto { Name = "Other", Sku = "KT-1" }, Other)).Name);
    }

    // ---------- brands, prices, performance, tags ----------

    [Fact]
    public async Task BrandsAreCreatedUpdatedListedAndSoftDeleted()
    {
        // Resolved once per test from this test's host.
        var brands = Get<BrandService>();
        var maker = DbObjectId.NewId().ToString();

        // With no full name given, it defaults to the brand name, and a new brand starts in DRAFT
        // status.
        var acme = await brands.CreateBrandAsync("Acme", manufacturerId: maker);
        var zed = await brands.CreateBrandAsync("Zed", "Zed Group");
        // Only the website is changed; the name stays the same.
        var updated = await brands.UpdateBrandAsync(acme.Id.ToString(), "Acme", website: "https://acme.example");

        Assert.Equal((EntityStatus.DRAFT, "Acme"), (acme.Status, acme.TagData!.FullName));
        Assert.Equal("https://acme.example", (await brands.GetBrandAsync(acme.Id.ToString()))!.TagData!.Website);
        Assert.NotNull(updated);
        Assert.Equal(["Acme"], (await brands.GetBrandsByManufacturerAsync(maker)).Select(b => b.Name));
        Assert.False(await brands.IsBrandNameAvailableAsync("Acme"));
        // A name counts as available when the only brand holding it is the one whose id is passed,
        // so a brand can be checked against its own name.
        Assert.True(await brands.IsBrandNameAvailableAsync("Acme", acme.Id.ToString()));
        Assert.True(await brands.IsBrandNameAvailableAsync("Nova"));
        // Brands are listed in name order.
        Assert.Equal(["Acme", "Zed"], (await brands.GetBrandsAsync()).Select(b => b.Name));
        // Deletion is soft: the brand turns SUSPENDED, drops out of the list, and can still be
        // read by name.
        Assert.True(await brands.DeleteBrandAsync(zed.Id.ToString()));
        Assert.Equal(EntityStatus.SUSPENDED, (await brands.GetBrandByNameAsync("Zed"))!.Status);
        Assert.Equal(["Acme"], (await brands.GetBrandsAsync()).Select(b => b.Name));
        // Deleting an unknown id reports false.
        Assert.False(await brands.DeleteBrandAsync(DbObjectId.NewId().ToString()));
    }

    [Fact]
    public async Task BrandNamesAndIdsAreChecked()
    {
        var brands = Get<BrandService>();
        // The second brand is created so that renaming to its name can be refused.
        var acme = await brands.CreateBrandAsync("Acme");
        await brands.CreateBrandAsync("Zed");

        // Duplicate names throw InvalidOperationException on create and on rename.
        await Assert.ThrowsAsync<InvalidOperationException>(() => brands.CreateBrandAsync("Acme"));
        await Assert.ThrowsAsync<InvalidOperationException>(() => brands.UpdateBrandAsync(acme.Id.ToString(), "Zed"));
        // Malformed ids throw ArgumentException, while a well-formed id with no brand throws
        // KeyNotFoundException.
        await Assert.ThrowsAsync<ArgumentException>(() => brands.CreateBrandAsync("Nova", manufacturerId: "not-an-id"));
        await Assert.ThrowsAsync<ArgumentException>(() => brands.UpdateBrandAsync("not-an-id", "Nova"));
        await Assert.ThrowsAsync<KeyNotFoundException>(() => brands.UpdateBrandAsync(DbObjectId.NewId().ToString(), "Nova"));
    }

    [Fact]
    public async Task PricesOfAProductOrVariant()
    {
        // Resolved once per test from this test's host.
        var prices = Get<PriceService>();
        Assert.Empty(await prices.GetPricesAsync(new PriceQuery { ProductId = _kettle.Id })); // an empty first lookup is not kept
        // The running shoes get a cost price, a product selling price and a variant selling price;
        // the kettle gets one selling price.
        await Seed(new Price { ProductId = _running.Id, PricePurpose = PricePurpose.Cost, UnitPrice = 40m },
            new Price { ProductId = _running.Id, PricePurpose = PricePurpose.Selling, UnitPrice = 100m },
            new Price { ProductId = _running.Id, ProductVariantId = Variant, PricePurpose = PricePurpose.Selling, UnitPrice = 110m },
            new Price { ProductId = _kettle.Id, PricePurpose = PricePurpose.Selling, UnitPrice = 20m });

        // A query by product also returns the prices of its variants.
        Assert.Equal([100m, 110m, 40m], (await prices.GetPricesAsync(new PriceQuery { ProductId = _running.Id })).Select(p => p.UnitPrice));
        // A query by variant alone returns only that variant's price.
        Assert.Equal([110m], (await prices.GetPricesAsync(new PriceQuery { ProductVariantId = Variant })).Select(p => p.UnitPrice));
        Assert.Equal([20m], (await prices.GetPricesAsync(new PriceQuery { ProductId = _kettle.Id })).Select(p => p.UnitPrice));
        // A query with neither id throws.
        await Assert.ThrowsAsync<ArgumentException>(() => prices.GetPricesAsync(new PriceQuery()));
    }

    [Fact]
    public async Task PerformanceOfProductsAndCategories()
    {
        // Resolved once per test from this test's host.
        var performance = Get<ProductPerformanceService>();
        var active = new[] { EntityStatus.Active };

        // Only active products with a performance record are ranked: the running shoes (50 sales)
        // then the kettle (5); the inactive boots and the other merchant's product are left out.
        var bestSelling = await performance.GetProductPerformancesAsync(new ProductQuery { OwnerMerchantId = Merchant, Statuses = active, Sort = "SalesCount desc, WebViewCount desc" });
        // With no status filter the inactive boots lead on 5 stars over 4.5, and the page size of
        // 2 cuts the list there.
        var highRated = await performance.GetProductPerformancesAsync(new ProductQuery { OwnerMerchantId = Merchant, Sort = "AverageStars desc, TotalReviews desc", PageSize = 2 });
        // Category totals only count active products: Footwear holds the running shoes' 50 sales
        // and 900 views, and Kitchen the kettle's 5 and 100; they are ordered by views descending.
        var categories = await performance.GetProductCategoryPerformanceAsync(new ProductQuery { OwnerMerchantId = Merchant, Statuses = active, Sort = "WebViewCount desc, SalesCount desc" });

        Assert.Equal([_running.Id, _kettle.Id], bestSelling.Select(p => p.ProductId));
        Assert.Equal([_boots.Id, _running.Id], highRated.Select(p => p.ProductId));
        Assert.Equal([("Footwear", 50, 900), ("Kitchen", 5, 100)], categories.Select(c => (c.Category.Name, c.SalesCount, c.WebViewCount)));
        // An empty id list returns nothing rather than every product.
        Assert.Empty(await performance.GetProductPerformancesAsync(new ProductQuery { OwnerMerchantId = Merchant, ProductIds = [] }));
    }

    [Fact]
    public async Task BizProductTagsAreEmptyForAValidId()
    {
        var tags = Get<TagService>();

        // A valid product with no tags yields an empty list; a query without a product id throws.
        Assert.Empty(await tags.GetProductTagsAsync(new ProductTagQuery { ProductId = _running.Id }));
        await Assert.ThrowsAsync<ArgumentException>(() => tags.GetProductTagsAsync(new ProductTagQuery()));
    }

    // ---------- recommendations ----------

    [Fact]
    public async Task RecommendationsGeneralAndPersonalisedKeepToTheMerchantsActiveProducts()
    {
        // Resolved once per test from this test's host.
        var recommendations = Get<ProductRecommendationService>();

        // Without a customer, the result holds the running shoes then the kettle, with no inactive
        // or foreign product.
        var general = await recommendations.GetPersonalizedRecommendationsAsync(Merchant);
        // Excluding an id removes that product from the same result.
        var excluded = await recommendations.GetPersonalizedRecommendationsAsync(Merchant, excludeProductIds: [_running.Id]);
        var personal = await recommendations.GetPersonalizedRecommendationsAsync(Merchant, Customer);
        // The engine queried directly gives the same result as the service for this customer.
        var engine = await Get<ProductRecommendationEngine>().GetRecommendedProductsAsync(new ProductQuery { OwnerMerchantId = Merchant, CustomerId = Customer });

        Assert.Equal(["Running Shoes", "Kettle"], Names(general));
        Assert.Equal(["Kettle"], Names(excluded));
        Assert.Equal(["Running Shoes"], Names(personal));
        Assert.Equal(["Running Shoes"], Names(engine));
    }

    [Fact]
    public async Task RelatedAndFrequentlyBoughtTogetherProducts()
    {
        var recommendations = Get<ProductRecommendationService>();

        // Related products are the other products in the same category, including the inactive
        // boots, in the order shown.
        var related = await recommendations.GetRelatedProductsAsync(_running.Id, Merchant);
        // Confidence is rounded to two places for comparison; both expected products clear the 0.7
        // minimum.
        var together = await recommendations.GetFrequentlyBoughtTogetherAsync(_running.Id, Merchant, minConfidence: 0.7);

        Assert.Equal(["Trail Shoes", "Shoe Polish", "Old Boots"], Names(related));
        Assert.Equal([("Trail Shoes", 0.85, 100, 10m), ("Shoe Polish", 0.75, 85, 5m)],
            together.Select(t => (t.Product.Name, Math.Round(t.Confidence, 2), t.Frequency, t.BundleDiscount)));
        // Another merchant gets no related products for this product.
        Assert.Empty(await recommendations.GetRelatedProductsAsync(_running.Id, Other));
    }

    // ---------- search ----------

    [Fact]
    public async Task SuggestionsComeFromStoredPopularAndCatalogueNames()
    {
        // Resolved once per test from this test's host.
        var search = Get<SearchService>();
        await search.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = Merchant, Suggestion = "Shoes sale", Type = SearchSuggestionType.Query, IsActive = true, Priority = 9 });
        // Not marked active, and it does not appear in the results below.
        await search.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = Merchant, Suggestion = "Shoes old", Type = SearchSuggestionType.Query });
        await search.TrackSearchAsync("Shoes", Merchant, null, 3);
        // Tracked twice; it appears once, after the active stored suggestion and before the
        // catalogue names.
        await search.TrackSearchAsync("Shoes", Merchant, null, 3);
        await search.TrackSearchAsync("Kettle", Merchant, null, 1);

        // The tracked "Kettle" query and the inactive suggestion do not match or show; the
        // catalogue names here are the ones containing "sho" in any case.
        Assert.Equal(["Shoes sale", "Shoes", "Running Shoes", "Trail Shoes", "Shoe Polish"], await search.GetSearchSuggestionsAsync("sho", Merchant));
        // Category names are matched too, ignoring case.
        Assert.Equal(["Footwear"], await search.GetSearchSuggestionsAsync("FOOT", Merchant));
        // A one-character prefix returns nothing.
        Assert.Empty(await search.GetSearchSuggestionsAsync("s", Merchant));
    }

    [Fact]
    public async Task SearchesAndClicksAreTrackedAndRecentSearchesListed()
    {
        // Resolved once per test from this test's host.
        var search = Get<SearchService>();

        // Only this search passes an IP address, which is stored as a hash.
        var first = await search.TrackSearchAsync("boots", Merchant, Customer, 2, ipAddress: "127.0.0.1");
        await search.TrackSearchAsync("kettle", Merchant, Customer, 1);
        await search.TrackSearchAsync("boots", Merchant, Customer, 2);
        await search.TrackSearchAsync("mugs", Merchant, DbObjectId.NewId(), 0);

        Assert.True(await search.TrackSearchClickAsync(first.Id, _boots.Id));
        // Clicking an unknown search id reports false.
        Assert.False(await search.TrackSearchClickAsync(DbObjectId.NewId(), null));
        var stored = (await _db.SearchHistory.Where(h => h.Id == first.Id).FirstOrDefaultAsync())!;
        Assert.True(stored.ResultClicked && stored.ClickedProductId == _boots.Id);
        Assert.True(stored.SearchedOnUtc > DateTime.UtcNow.AddMinutes(-1));
        // The stored hash is 44 characters long, so the plain address is not what was kept.
        Assert.Equal(44, stored.IpAddressHash!.Length);
        // Recent searches are listed once per query, newest first: boots, kettle, boots gives
        // boots then kettle, and the search by another customer is left out.
        Assert.Equal(["boots", "kettle"], await search.GetCustomerRecentSearchesAsync(Customer, Merchant));
    }

    [Fact]
    public async Task AnalyticsCountTrackedSearches()
    {
        // Resolved once per test from this test's host.
        var search = Get<SearchService>();
        var hit = await search.TrackSearchAsync("boots", Merchant, Customer, 2);
        await search.TrackSearchAsync("boots", Merchant, null, 2);
        await search.TrackSearchAsync("mugs", Merchant, null, 0);
        // Belongs to the other merchant and is left out of the figures.
        await search.TrackSearchAsync("boots", Other, null, 2);
        await search.TrackSearchClickAsync(hit.Id, _boots.Id);

        var analytics = await search.GetSearchAnalyticsAsync(Merchant);

        // Of the merchant's 3 searches, 2 had results and 1 was clicked.
        Assert.Equal((3, 2, 1), (analytics.TotalSearches, analytics.SearchesWithResults, analytics.SearchesWithClicks));
        // Click-through is clicks over searches as a percentage: 1 / 3 × 100 = 33.33 after
        // rounding.
        Assert.Equal(33.33m, Math.Round(analytics.ClickThroughRate, 2));
        // Queries are counted per text and ordered by count descending.
        Assert.Equal([("boots", 2), ("mugs", 1)], analytics.PopularQueries.Select(q => (q.Query, q.Count)));
    }

    [Fact]
    public async Task SuggestionAdminAndCatalogueGeneration()
    {
        // Resolved once per test from this test's host.
        var search = Get<SearchService>();

        var sale = await search.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = Merchant, Suggestion = "Sale", Type = SearchSuggestionType.Query, IsActive = true, Priority = 1 });
        // Same text and type as the previous upsert, so the existing suggestion is updated rather
        // than a second one added.
        var again = await search.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = Merchant, Suggestion = "Sale", Type = SearchSuggestionType.Query, IsActive = true, Priority = 3 });
        var first = await search.GenerateSuggestionsFromCatalogAsync(Merchant);
        // Running generation again adds no duplicates: the count reported stays 7 and the total
        // below stays 8.
        var second = await search.GenerateSuggestionsFromCatalogAsync(Merchant);

        Assert.Equal(sale.Id, again.Id);
        // The 7 are the merchant's 5 products (including the inactive boots) and its 2 categories.
        Assert.Equal((7, 7), (first, second));
        Assert.Equal(8, (await search.GetSuggestionsByMerchantAsync(Merchant)).totalCount);
        // Product suggestions in name order run Kettle, Old Boots, Running Shoes, Shoe Polish,
        // Trail Shoes, so page 2 with 2 per page holds the middle two.
        var (page, total) = await search.GetSuggestionsByMerchantAsync(Merchant, SearchSuggestionType.Product, true, page: 2, limit: 2);
        Assert.Equal(5, total);
        Assert.Equal(["Running Shoes", "Shoe Polish"], page.Select(s => s.Suggestion));
        Assert.Equal(["Footwear", "Kitchen"], (await search.GetSuggestionsByMerchantAsync(Merchant, SearchSuggestionType.Category)).suggestions.Select(s => s.Suggestion));
        // The single query suggestion carries the priority from the second upsert.
        Assert.Equal(3, (await search.GetSuggestionsByMerchantAsync(Merchant, SearchSuggestionType.Query)).suggestions.Single().Priority);
        // Deleting under another merchant reports false and keeps the suggestion.
        Assert.False(await search.DeleteSuggestionAsync(sale.Id, Other));
        Assert.True(await search.DeleteSuggestionAsync(sale.Id, Merchant));
        Assert.Equal(7, (await search.GetSuggestionsByMerchantAsync(Merchant)).totalCount);
    }

    [Fact]
    public async Task SuggestionsNeedTextOfAtMost200AndAMerchant()
    {
        // Resolved once per test from this test's host.
        var search = Get<SearchService>();

        // Blank text, text over 200 characters, and a missing merchant each throw
        // ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => search.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = Merchant, Suggestion = " " }));
        await Assert.ThrowsAsync<ArgumentException>(() => search.UpsertSuggestionAsync(new SearchSuggestion { OwnerMerchantId = Merchant, Suggestion = new string('x', 201) }));
        await Assert.ThrowsAsync<ArgumentException>(() => search.UpsertSuggestionAsync(new SearchSuggestion { Suggestion = "Sale" }));
    }

    [Fact]
    public async Task TrendingSearchesAreComputedFromTheLastWeek()
    {
        var now = DateTime.UtcNow;
        // Within the last week the merchant has 3 "boots" searches from 6 days ago and 2 "shoes"
        // searches from an hour ago; "hats" is 9 days old and "mugs" belongs to the other
        // merchant.
        await Seed(Enumerable.Range(0, 3).Select(_ => new SearchHistory { OwnerMerchantId = Merchant, Query = "boots", SearchedOnUtc = now.AddDays(-6) })
            .Concat(Enumerable.Range(0, 2).Select(_ => new SearchHistory { OwnerMerchantId = Merchant, Query = "shoes", SearchedOnUtc = now.AddHours(-1) }))
            .Append(new SearchHistory { OwnerMerchantId = Merchant, Query = "hats", SearchedOnUtc = now.AddDays(-9) })
            .Append(new SearchHistory { OwnerMerchantId = Other, Query = "mugs", SearchedOnUtc = now }).ToArray());
        var search = Get<SearchService>();

        await search.UpdateTrendingSearchesAsync(Merchant);
        // Running the update twice must not double the counts.
        await search.UpdateTrendingSearchesAsync(Merchant);
        var trending = await search.GetTrendingSearchesAsync(Merchant);

        // The 2 recent "shoes" searches rank above the 3 older "boots" searches, and neither
        // excluded query appears.
        Assert.Equal([("shoes", 2), ("boots", 3)], trending.Select(t => (t.Query, t.SearchCount)));
        Assert.True(trending[0].TrendingScore > trending[1].TrendingScore);
    }

    // ---------- data sync ----------

    [Fact]
    public async Task ProductDataSyncStrategyRunsOnABizProduct()
    {
        // Single() fails the test unless exactly one product sync strategy is registered.
        var strategy = _app.Services.GetServices<TorroZo.Services.DataSync.IDataSyncStrategy>().OfType<ProductDataSyncStrategy>().Single();

        var result = await strategy.ExecuteAsync(_running.Id.ToString(), forceRefresh: true);
        var missing = await strategy.ExecuteAsync(DbObjectId.NewId().ToString());

        // The strategy's error message is passed as the failure text if it does not succeed.
        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(("ProductDataSync", "Product", "biz_products"), (strategy.StrategyName, strategy.EntityType, strategy.CollectionName));
        // After the sync the product still carries its embedded brand.
        Assert.Equal("Acme", (await _db.Products.Where(p => p.Id == _running.Id).FirstOrDefaultAsync())!.Brand!.Name);
        // A product id with no record reports EntityFound as false.
        Assert.False(missing.EntityFound);
    }
}
