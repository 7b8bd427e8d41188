/*
 * Exercises the site-facing services against the shared MongoDB database: host lookup and the site
 * bundle, navigation, routes, themes, content, shipping methods, sales channels, tags and stock
 * levels. InitializeAsync drops every collection involved and seeds two sites, site 11 for account
 * 7 with two host names and site 12 for account 8. Lookup records carry SiteIds and AccountIds
 * lists, and most tests check that only the records of the queried site or account come back. The
 * bundle test also shows that the bundle is cached while a later plain site lookup sees a direct
 * database change.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Accounts;
using TorroZo.Common.Directory;
using TorroZo.Common.Inventory;
using TorroZo.Common.Payments;
using TorroZo.Common.Sales;
using TorroZo.Common.Shipping;
using TorroZo.Common.Sites;
using TorroZo.Common.Tags;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Services.Inventory;
using TorroZo.Services.Sales;
using TorroZo.Services.Shipping;
using TorroZo.Services.Sites;
using TorroZo.Services.Tags;
using Xunit;

namespace TorroZo.Services.Tests;

[Collection("db")]
public class SitesTests : IAsyncLifetime
{
    /// <summary>
    /// Site 11 belongs to account 7, and OtherSiteId is owned by account 8.
    /// </summary>
    private const long SiteId = 11, AccountId = 7, OtherSiteId = 12;
    private WebApplication _app = null!;
    private DbCentre _db = null!;

    private T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();

    private Task Seed<T>(params T[] items) => Task.WhenAll(items.Select(i => _db.GetQuery<T>().InsertOneAsync(i)));

    public async Task InitializeAsync()
    {
        _app = TestHost.Build();
        _db = Get<DbCentre>();
        // Dropping by the repositories' own collection names keeps earlier runs' data out of every
        // lookup below.
        foreach (var type in new[] { typeof(Site), typeof(Country), typeof(Currency), typeof(Language), typeof(ShippingMethod),
                     typeof(PaymentSolution), typeof(OSiteNavigationItem), typeof(SiteRoute), typeof(SiteTheme), typeof(SiteContent),
                     typeof(MerchantAccount), typeof(SalesChannel), typeof(ProductTag), typeof(ProductStockLevel) })
            await _db.Database.DropCollectionAsync(MongoDbCentre.GetCollectionName(type));

        // Site 11's default country, currency and language ids, its theme 3 and channel 5 become
        // the bundle's current values; it answers to both "shop1" and "shop-one".
        await Seed(new Site
        {
            LegacyId = SiteId, AccountId = AccountId, Name = "Shop One", HostNames = ["shop1", "shop-one"], ActiveThemeId = 3,
            DefaultCountryId = 826, DefaultCurrencyId = 978, DefaultLanguageId = 2, SalesChannelId = 5,
            SiteSettings = new() { ["checkout"] = "guest" }
        }, new Site { LegacyId = OtherSiteId, AccountId = 8, HostNames = ["shop2"], ActiveThemeId = 4 });
        // France is enabled for both sites, so a site 11 filter must return it together with the
        // United Kingdom but not Germany.
        await Seed(new Country { LegacyId = 826, Name = "United Kingdom", SiteIds = [SiteId], AccountIds = [AccountId] },
            new Country { LegacyId = 250, Name = "France", SiteIds = [SiteId, OtherSiteId], AccountIds = [AccountId, 8] },
            new Country { LegacyId = 276, Name = "Germany", SiteIds = [OtherSiteId], AccountIds = [8] });
        // Currency 826 and country 826 share a legacy id but live in separate collections; site
        // 11's default currency is 978.
        await Seed(new Currency { LegacyId = 826, ThreeLetterCode = "GBP", SiteIds = [SiteId], AccountIds = [AccountId] },
            new Currency { LegacyId = 978, ThreeLetterCode = "EUR", SiteIds = [SiteId], AccountIds = [AccountId] },
            new Currency { LegacyId = 840, ThreeLetterCode = "USD", SiteIds = [OtherSiteId], AccountIds = [8] });
        await Seed(new Language { LegacyId = 1, Alpha2 = "fr", SiteIds = [SiteId], AccountIds = [AccountId] },
            new Language { LegacyId = 2, Alpha2 = "en", SiteIds = [SiteId], AccountIds = [AccountId] },
            new Language { LegacyId = 3, Alpha2 = "de", SiteIds = [OtherSiteId], AccountIds = [8] });
        // Post has the lower DisplayOrder, so the bundle is expected to list Post before Courier.
        await Seed(new ShippingMethod { LegacyId = 1, Name = "Courier", DisplayOrder = 2, SiteIds = [SiteId], AccountIds = [AccountId] },
            new ShippingMethod { LegacyId = 2, Name = "Post", DisplayOrder = 1, SiteIds = [SiteId], AccountIds = [AccountId] },
            new ShippingMethod { LegacyId = 3, Name = "Pallet", SiteIds = [OtherSiteId], AccountIds = [8] });
        await Seed(new PaymentSolution { LegacyId = 1, Name = "Card", SiteIds = [SiteId], AccountIds = [AccountId] },
            new PaymentSolution { LegacyId = 2, Name = "Invoice", SiteIds = [OtherSiteId], AccountIds = [8] });
        // Bags sorts before Shoes by DisplayOrder; Shoes and site 12's Hats both list product 900.
        await Seed(new OSiteNavigationItem { LegacyId = 1, SiteId = SiteId, Title = "Shoes", DisplayOrder = 2, ProductIds = [900, 901] },
            new OSiteNavigationItem { LegacyId = 2, SiteId = SiteId, Title = "Bags", DisplayOrder = 1, ProductIds = [902] },
            new OSiteNavigationItem { LegacyId = 3, SiteId = OtherSiteId, Title = "Hats", ProductIds = [900] });
        // Both sites have a "/shoes" route, and site 11 has two routes for product 900.
        await Seed(new SiteRoute { LegacyId = 1, SiteId = SiteId, UrlExpression = "/shoes" },
            new SiteRoute { LegacyId = 2, SiteId = SiteId, UrlExpression = "/shoes/runner", ProductId = 900 },
            new SiteRoute { LegacyId = 3, SiteId = SiteId, UrlExpression = "/sale/runner", ProductId = 900 },
            new SiteRoute { LegacyId = 4, SiteId = OtherSiteId, UrlExpression = "/shoes" });
        await Seed(new SiteTheme { LegacyId = 3, Name = "Bright" }, new SiteTheme { LegacyId = 4, Name = "Dark" });
        await Seed(new SiteContent { LegacyId = 70, SiteId = SiteId, Title = "About us" });
        await Seed(new MerchantAccount { LegacyId = AccountId, Name = "Shop One Ltd" }, new MerchantAccount { LegacyId = 8, Name = "Other" });
        await Seed(new SalesChannel { LegacyId = 5, AccountId = AccountId, Name = "Web" },
            new SalesChannel { LegacyId = 6, AccountId = AccountId, Name = "Marketplace" },
            new SalesChannel { LegacyId = 9, AccountId = 8, Name = "Web" });
        // Tag 32 is on product 901, so a tag query for product 900 yields only tag 31.
        await Seed(new ProductTag { TagId = 31, ProductId = 900, Name = "running" }, new ProductTag { TagId = 32, ProductId = 901 });
        // Account 7 holds product 900 in two locations, 4 + 6 = 10; account 8's single unit must
        // not be counted.
        await Seed(new ProductStockLevel { AccountId = AccountId, ProductId = 900, Location = "A", Quantity = 4 },
            new ProductStockLevel { AccountId = AccountId, ProductId = 900, Location = "B", Quantity = 6 },
            new ProductStockLevel { AccountId = 8, ProductId = 900, Location = "C", Quantity = 1 });
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    [Fact]
    public async Task ResolvesAStorefrontByHostAndGivesItsCachedBundle()
    {
        var sites = Get<SiteService>();

        // The full host name has to be reduced to "shop1" before the site is matched.
        var bundle = await sites.GetSiteBundledDataByFqdnAsync("www.shop1.shopfront.example");

        Assert.Equal(SiteId, bundle.Site!.LegacyId);
        // Only the currencies whose SiteIds include site 11 are enabled, giving 826 and 978.
        Assert.Equal(new long[] { 826, 978 }, bundle.EnabledCurrencies!.Select(c => c.LegacyId).Order());
        Assert.Equal(new long[] { 250, 826 }, bundle.EnabledCountries!.Select(c => c.LegacyId).Order());
        Assert.Equal(new[] { "Post", "Courier" }, bundle.EnabledShippingMethods!.Select(m => m.Name));
        Assert.Equal("Card", Assert.Single(bundle.EnabledPaymentSolutions!).Name);
        Assert.Equal(new[] { "en", "fr" }, bundle.EnabledLanguages!.Select(l => l.Alpha2).Order());
        Assert.Equal(new[] { "Bags", "Shoes" }, bundle.SiteNavigations!.Select(n => n.Title));
        // The current values follow the site's default ids rather than the first enabled entry.
        Assert.Equal("United Kingdom", bundle.CurrentCountry!.Name);
        Assert.Equal("EUR", bundle.CurrentCurrency!.ThreeLetterCode);
        Assert.Equal("en", bundle.CurrentLanguage!.Alpha2);
        Assert.Equal("Bright", bundle.CurrentTheme!.Name);
        Assert.Equal("Shop One Ltd", bundle.Merchant!.Name);
        Assert.Equal("Web", bundle.SalesChannel!.Name);
        Assert.Equal("guest", bundle.SiteSettings!["checkout"]);

        // Name and theme are changed directly in the database, so no cache entry is cleared.
        await _db.GetQuery<Site>().Where(s => s.LegacyId == SiteId).Set(s => s.Name, "Renamed").Set(s => s.ActiveThemeId, 4).UpdateAsync();
        // This plain lookup, made after the change, reads the new name.
        Assert.Equal("Renamed", (await sites.GetSiteByFqdnAsync("shop1")).Name);

        // The bundle is still the one built before the update, so the old name and theme Bright
        // come back.
        var again = await sites.GetSiteBundledDataByFqdnAsync("www.shop1.shopfront.example");
        Assert.Equal("Shop One", again.Site!.Name);
        Assert.Equal("Bright", again.CurrentTheme!.Name);
    }

    [Fact]
    public async Task GivesASitesNavigationItemsOrThoseAProductIsFiledUnder()
    {
        var navigation = Get<SiteNavigationService>();

        var all = await navigation.GetSiteNavigationItemsAsync(new OSiteNavigationItemQuery { SiteId = SiteId });
        // The ProductId filter keeps only site 11 items whose ProductIds contain 900; Hats also
        // lists it but is on site 12.
        var ofProduct = await navigation.GetSiteNavigationItemsAsync(new OSiteNavigationItemQuery { SiteId = SiteId, ProductId = 900 });

        Assert.Equal(new[] { "Bags", "Shoes" }, all.Select(n => n.Title));
        Assert.Equal("Shoes", Assert.Single(ofProduct).Title);
    }

    [Fact]
    public async Task FindsRoutesByPathWithOrWithoutLeadingSlashAndByProduct()
    {
        var routes = Get<SiteRouteService>();

        // A path without its leading slash still matches the stored "/shoes".
        var route = await routes.GetSiteRouteAsync(new SiteRouteQuery { SiteId = SiteId, UrlExpression = "shoes" });
        // A path lookup returns only the exact route, not "/sale/runner" for the same product.
        var atPath = await routes.GetSiteRoutesAsync(new SiteRouteQuery { SiteId = SiteId, UrlExpression = "shoes/runner" });
        var ofProduct = await routes.GetSiteRoutesAsync(new SiteRouteQuery { SiteId = SiteId, ProductId = 900 });

        Assert.Equal(1, route.LegacyId);
        Assert.Equal(2, Assert.Single(atPath).LegacyId);
        Assert.Equal(new long[] { 2, 3 }, ofProduct.Select(r => r.LegacyId).Order());
    }

    [Fact]
    public async Task GivesAThemeById() =>
        Assert.Equal("Dark", (await Get<SiteThemeService>().GetSiteThemeAsync(4)).Name);

    [Fact]
    public async Task GivesSiteContentById() =>
        Assert.Equal("About us", (await Get<SiteContentService>().GetSiteContentByIdAsync(70)).Title);

    [Fact]
    public async Task GivesTheShippingMethodsEnabledForASite()
    {
        // Site 12 with account 8 has only the pallet method; site 11's methods are excluded.
        var methods = await Get<ShippingMethodService>().GetShippingMethodsAsync(new ShippingMethodQuery { SiteId = OtherSiteId, AccountId = 8 });

        Assert.Equal("Pallet", Assert.Single(methods).Name);
    }

    [Fact]
    public async Task GivesASalesChannelAndTheChannelsOfAnAccount()
    {
        var channels = Get<SalesChannelService>();

        Assert.Equal("Marketplace", (await channels.GetSalesChannelAsync(6)).Name);
        // Channel 9 is also named "Web" but belongs to account 8, so only channels 5 and 6 come
        // back.
        Assert.Equal(new long[] { 5, 6 }, (await channels.GetSalesChannelsAsync(new SalesChannelQuery { AccountId = AccountId })).Select(c => c.LegacyId).Order());
    }

    [Fact]
    public async Task GivesAProductsTags() =>
        Assert.Equal(31, Assert.Single(await Get<TagService>().GetProductTagsAsync(new ProductTagQuery { ProductId = 900 })).TagId);

    [Fact]
    public async Task GivesAProductsStockLevelsOfAnAccount()
    {
        var levels = await Get<ProductStockService>().GetProductStockLevelsAsync(new ProductStockQuery { AccountId = AccountId, ProductId = 900 });

        Assert.Equal(10, levels.Sum(l => l.Quantity));
    }

    /// <summary>
    /// Each host form should reduce to site 11: the bare label, mixed case, a localhost name with a
    /// port, beta, uat and dev environment labels, a www prefix, and the second host name.
    /// </summary>
    [Theory]
    [InlineData("shop1")]
    [InlineData("WWW.Shop1.ShopFront.Example")]
    [InlineData("shop1.localhost")]
    [InlineData("www.shop1.localhost:5000")]
    [InlineData("shop1.beta.shopfront.example")]
    [InlineData("shop1.uat.shopfront.example")]
    [InlineData("www.shop1.dev.shopfront.example")]
    [InlineData("shop-one.shopfront.example")]
    public async Task HostNamesAreNormalisedBeforeTheSiteIsLookedUp(string host) =>
        Assert.Equal(SiteId, (await Get<SiteService>().GetSiteByFqdnAsync(host)).LegacyId);

    [Fact]
    public async Task AHostWithNoSiteGivesNull()
    {
        var sites = Get<SiteService>();

        // An unknown host gives null both for the site and for the bundle rather than throwing.
        Assert.Null(await sites.GetSiteByFqdnAsync("shop3.shopfront.example"));
        Assert.Null(await sites.GetSiteBundledDataByFqdnAsync("shop3.shopfront.example"));
    }

    /// <summary>
    /// Theme id 0 is refused with ArgumentException instead of being looked up.
    /// </summary>
    [Fact]
    public async Task ThemeIdZeroIsRefused() =>
        await Assert.ThrowsAsync<ArgumentException>(() => Get<SiteThemeService>().GetSiteThemeAsync(0));
}
