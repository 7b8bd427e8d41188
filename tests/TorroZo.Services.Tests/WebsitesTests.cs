/*
 * Exercises the cart, wishlist, banner, site content and theme services against the database, each
 * test through a freshly built application. Before each test, InitializeAsync drops the product,
 * price, stock, stock log, cart item, banner, site content and theme collections. It then seeds
 * three products of Merchant, their prices and a stock record for the kettle alone, so the tests
 * start from the same catalogue; DisposeAsync disposes the app afterwards. Services are resolved
 * from the app per call, and seeds go straight into the collections, not through the services
 * under test.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Biz.Customers;
using TorroZo.Common.Biz.Inventory;
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Websites;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Biz.Customers;
using TorroZo.Services.Websites;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>Cart, wishlist, banners, site content and website themes (src/Websites, src/Biz/Customers/WishlistService)</summary>
[Collection("db")]
public class WebsitesTests : IAsyncLifetime
{
    /// <summary>
    /// Generated once and reused across tests; the drops in InitializeAsync keep one test's records
    /// from reaching the next.
    /// </summary>
    private static readonly DbObjectId Merchant = DbObjectId.NewId(), OtherMerchant = DbObjectId.NewId();
    private static readonly DbObjectId User = DbObjectId.NewId(), OtherUser = DbObjectId.NewId(), Editor = DbObjectId.NewId();
    /// <summary>
    /// Product ids seeded in InitializeAsync; RedToaster is only a variant id that has its own
    /// price.
    /// </summary>
    private static readonly DbObjectId Kettle = DbObjectId.NewId(), Toaster = DbObjectId.NewId(), Sofa = DbObjectId.NewId();
    private static readonly DbObjectId RedToaster = DbObjectId.NewId();
    /// <summary>
    /// Assigned in InitializeAsync before each test runs.
    /// </summary>
    private WebApplication _app = null!;
    private DbCentre _db = null!;

    private T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();

    /// <summary>
    /// Inserts the items concurrently through DbCentre.GetQuery for T, not through the services
    /// under test.
    /// </summary>
    private Task Seed<T>(params T[] items) => Task.WhenAll(items.Select(i => _db.GetQuery<T>().InsertOneAsync(i)));

    public async Task InitializeAsync()
    {
        _app = TestHost.Build();
        _db = Get<DbCentre>();
        // Each collection name is derived from its type by MongoDbCentre.GetCollectionName.
        foreach (var type in new[] { typeof(Product), typeof(Price), typeof(ProductStock), typeof(ProductStockOperationLog),
                     typeof(CartItem), typeof(Banner), typeof(SiteContent), typeof(WebsiteTheme) })
            await _db.Database.DropCollectionAsync(MongoDbCentre.GetCollectionName(type));

        await Seed(new Product { Id = Kettle, OwnerMerchantId = Merchant, Name = "Kettle" },
            new Product { Id = Toaster, OwnerMerchantId = Merchant, Name = "Toaster" },
            new Product { Id = Sofa, OwnerMerchantId = Merchant, Name = "Sofa" });
        // Kettle has a cost and a selling price, and carts and wishlists show the selling 25.
        // Toaster's red variant sells at 45, the plain product at 40.
        await Seed(new Price { ProductId = Kettle, PricePurpose = PricePurpose.Cost, UnitPrice = 9m },
            new Price { ProductId = Kettle, PricePurpose = PricePurpose.Selling, UnitPrice = 25m },
            new Price { ProductId = Toaster, ProductVariantId = RedToaster, PricePurpose = PricePurpose.Selling, UnitPrice = 45m },
            new Price { ProductId = Toaster, PricePurpose = PricePurpose.Selling, UnitPrice = 40m });
        // Only the kettle has stock, five units; the toaster has no stock record at all.
        await Seed(new ProductStock { ProductId = Kettle, OwnerMerchantId = Merchant, AvailableQuantity = 5 });
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    // ---- cart ----

    [Fact]
    public async Task CartAddPricesANewLineAtTheSellingPriceAndAddsAgainToTheSameLine()
    {
        var cart = Get<CartService>();

        // The second add of the same product with no variant merges into the first line: quantity
        // 1 + 2 = 3, total 3 × 25 = 75.
        await cart.AddToCartAsync(User, Merchant, Kettle, null, 1);
        var result = await cart.AddToCartAsync(User, Merchant, Kettle, null, 2);
        // A variant is priced by its own selling price, 45, not the product's 40.
        var toasters = await cart.AddToCartAsync(User, Merchant, Toaster, RedToaster, 1);

        var line = Assert.Single(result.Items);
        Assert.Equal((3, 25m, 75m, "Kettle"), (line.Quantity, line.UnitPrice, line.TotalPrice, line.ProductName));
        Assert.Equal(45m, toasters.Items.Single(i => i.VariantId == RedToaster.ToString()).UnitPrice);
        // A product that does not exist cannot be added.
        await Assert.ThrowsAsync<InvalidOperationException>(() => cart.AddToCartAsync(User, Merchant, DbObjectId.NewId(), null, 1));
    }

    [Fact]
    public async Task CartUpdateSetsTheQuantityAndZeroDeletesTheLine()
    {
        var cart = Get<CartService>();
        // Line ids come back as strings and are turned into DbObjectId for later calls.
        var lineId = new DbObjectId((await cart.AddToCartAsync(User, Merchant, Kettle, null, 1)).Items[0].Id);

        var updated = await cart.UpdateCartItemAsync(User, Merchant, lineId, 4);
        // Setting quantity 0 removes the line instead of keeping an empty one.
        var emptied = await cart.UpdateCartItemAsync(User, Merchant, lineId, 0);

        Assert.Equal(4, Assert.Single(updated.Items).Quantity);
        Assert.Empty(emptied.Items);
    }

    [Fact]
    public async Task CartRemoveDeletesTheLine()
    {
        var cart = Get<CartService>();
        await cart.AddToCartAsync(User, Merchant, Toaster, null, 1);
        // The kettle line is picked by name since the cart already holds the toaster.
        var lineId = new DbObjectId((await cart.AddToCartAsync(User, Merchant, Kettle, null, 1)).Items.Single(i => i.ProductName == "Kettle").Id);

        var result = await cart.RemoveCartItemAsync(User, Merchant, lineId);

        Assert.Equal("Toaster", Assert.Single(result.Items).ProductName);
    }

    [Fact]
    public async Task CartCountCountsLinesAndClearEmptiesOnlyTheCart()
    {
        var cart = Get<CartService>();
        await cart.AddToCartAsync(User, Merchant, Kettle, null, 3);
        await cart.AddToCartAsync(User, Merchant, Toaster, null, 1);
        await Get<WishlistService>().AddItemAsync(new AddToWishlistRequest { ProductId = Sofa }, Merchant, User);

        var count = await cart.GetCartItemCountAsync(User, Merchant);
        var cleared = await cart.ClearCartAsync(User, Merchant);

        // The count is of lines, 2, not of units, 3 + 1 = 4.
        Assert.Equal(2, count);
        Assert.True(cleared);
        Assert.Equal(0, await cart.GetCartItemCountAsync(User, Merchant));
        // Clearing the cart leaves the wishlist item in place.
        Assert.Single((await Get<WishlistService>().ListItemsAsync(new ListWishlistRequest(), Merchant, User)).Item1);
    }

    [Fact]
    public async Task CartTotalsAdd8PercentTaxAndShippingUpTo50AndStockFlags()
    {
        var cart = Get<CartService>();

        // Two kettles: subtotal 2 × 25 = 50, tax 8% = 4.00, shipping 5.99 since 50 is not above
        // the limit, total 50 + 4 + 5.99 = 59.99.
        var at50 = await cart.AddToCartAsync(User, Merchant, Kettle, null, 2);
        // Adding a toaster at 40 gives subtotal 90, tax 7.20 and free shipping above 50, for a
        // total of 97.20; TotalItems counts units, 2 + 1 = 3.
        var above50 = await cart.AddToCartAsync(User, Merchant, Toaster, null, 1);

        Assert.Equal((50m, 4.00m, 5.99m, 59.99m, "USD"), (at50.Subtotal, at50.TaxAmount, at50.ShippingAmount, at50.TotalPrice, at50.Currency));
        Assert.Equal((90m, 7.20m, 0m, 97.20m, 3), (above50.Subtotal, above50.TaxAmount, above50.ShippingAmount, above50.TotalPrice, above50.TotalItems));
        var kettle = above50.Items.Single(i => i.ProductName == "Kettle");
        var toaster = above50.Items.Single(i => i.ProductName == "Toaster");
        // Line stock comes from ProductStock: the kettle's 5 available units are its maximum,
        // while the toaster has no record, so 0 and out of stock.
        Assert.Equal((true, 5), (kettle.IsInStock, kettle.MaxQuantity));
        Assert.Equal((false, 0), (toaster.IsInStock, toaster.MaxQuantity));
        // Raising the kettle to 6, above the 5 in stock, keeps the line but marks it out of stock.
        Assert.False((await cart.UpdateCartItemAsync(User, Merchant, new DbObjectId(kettle.Id), 6)).Items.Single(i => i.ProductName == "Kettle").IsInStock);
    }

    // ---- wishlist ----

    [Fact]
    public async Task WishlistAddIsIdempotentAndShowsTheSellingPrice()
    {
        var wishlist = Get<WishlistService>();

        var first = await wishlist.AddItemAsync(new AddToWishlistRequest { ProductId = Kettle }, Merchant, User);
        var again = await wishlist.AddItemAsync(new AddToWishlistRequest { ProductId = Kettle }, Merchant, User);

        // A second add of the same product returns the existing entry instead of a new one.
        Assert.Equal(first.Id, again.Id);
        // The entry shows the selling price, 25, not the cost price of 9.
        Assert.Equal(("Kettle", 25m, User), (again.ProductName, again.ProductPrice, again.CustomerId));
        Assert.True(first.AddedOnUtc > DateTime.UtcNow.AddMinutes(-1));
        // Item2 of the list result is the total count.
        Assert.Equal(1, (await wishlist.ListItemsAsync(new ListWishlistRequest(), Merchant, User)).Item2);
        // The kettle belongs to Merchant, so adding it under OtherMerchant throws.
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            wishlist.AddItemAsync(new AddToWishlistRequest { ProductId = Kettle }, OtherMerchant, User));
    }

    [Fact]
    public async Task WishlistListsOnePageAndTheWholeCount()
    {
        var wishlist = Get<WishlistService>();
        foreach (var product in new[] { Kettle, Toaster, Sofa })
            await wishlist.AddItemAsync(new AddToWishlistRequest { ProductId = product }, Merchant, User);

        // Pages start at 1: page 2 of size 2 over three items holds only the third, Sofa, in order
        // of adding, while the total still counts all three.
        var (page2, total) = await wishlist.ListItemsAsync(new ListWishlistRequest { Page = 2, PageSize = 2 }, Merchant, User);

        Assert.Equal(3, total);
        Assert.Equal("Sofa", Assert.Single(page2).ProductName);
    }

    [Fact]
    public async Task WishlistRemoveAndClear()
    {
        var wishlist = Get<WishlistService>();
        var kettle = await wishlist.AddItemAsync(new AddToWishlistRequest { ProductId = Kettle }, Merchant, User);
        await wishlist.AddItemAsync(new AddToWishlistRequest { ProductId = Sofa }, Merchant, User);

        // Removing by entry id drops the kettle; clearing then empties the list.
        Assert.True(await wishlist.RemoveItemAsync(kettle.Id, Merchant, User));
        Assert.Equal("Sofa", Assert.Single((await wishlist.ListItemsAsync(new ListWishlistRequest(), Merchant, User)).Item1).ProductName);
        Assert.True(await wishlist.ClearWishlistAsync(Merchant, User));
        Assert.Empty((await wishlist.ListItemsAsync(new ListWishlistRequest(), Merchant, User)).Item1);
    }

    [Fact]
    public async Task LinesCanOnlyBeChangedByTheirOwnerInTheirOwnList()
    {
        var cart = Get<CartService>();
        var wishlist = Get<WishlistService>();
        var cartLine = new DbObjectId((await cart.AddToCartAsync(User, Merchant, Kettle, null, 1)).Items[0].Id);
        var wish = await wishlist.AddItemAsync(new AddToWishlistRequest { ProductId = Sofa }, Merchant, User);

        // Each refusal throws rather than returning false: another user, a cart line id given to
        // the wishlist, or a different merchant.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => wishlist.RemoveItemAsync(wish.Id, Merchant, OtherUser));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => wishlist.RemoveItemAsync(cartLine, Merchant, User));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => wishlist.RemoveItemAsync(wish.Id, OtherMerchant, User));
        // The cart likewise refuses another user's changes to User's line.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => cart.UpdateCartItemAsync(OtherUser, Merchant, cartLine, 5));
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => cart.RemoveCartItemAsync(OtherUser, Merchant, cartLine));
        // The refused calls changed nothing: the cart line keeps quantity 1 and the wishlist entry
        // remains.
        Assert.Equal(1, Assert.Single((await cart.GetCartAsync(User, Merchant)).Items).Quantity);
        Assert.Single((await wishlist.ListItemsAsync(new ListWishlistRequest(), Merchant, User)).Item1);
    }

    // ---- banners ----

    private static Banner NewBanner(string title, int sortOrder = 0, string placement = "home", bool isActive = true,
        DateTime? start = null, DateTime? end = null, DbObjectId? merchant = null) => new()
    {
        OwnerMerchantId = merchant ?? Merchant, Title = title, ImageUrl = $"https://img.example/{title}.png", Placement = placement,
        IsActive = isActive, SortOrder = sortOrder, StartDate = start, EndDate = end
    };

    [Fact]
    public async Task BannerCreateAndUpdateValidateDatesImageAndLink()
    {
        var banners = Get<BannerService>();
        var now = DateTime.UtcNow;

        var created = await banners.CreateBannerAsync(NewBanner("spring"), Editor);
        // The click is recorded before the edit, so the fetched banner already counts 1.
        await banners.TrackClickAsync(created.Id);
        var edit = await banners.GetBannerByIdAsync(created.Id, Merchant);
        edit.Title = "summer";
        // The edit sets Clicks to 0, yet the updated banner keeps 1; CreatedBy stays Editor while
        // UpdatedBy becomes User.
        edit.Clicks = 0;
        var updated = await banners.UpdateBannerAsync(edit, User);

        Assert.False(created.Id.IsEmpty);
        Assert.Equal(("summer", Editor, User, 1L), (updated.Title, updated.CreatedBy, updated.UpdatedBy, updated.Clicks));
        // An end date before the start date is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => banners.CreateBannerAsync(NewBanner("x", start: now, end: now.AddDays(-1)), Editor));
        // A blank image URL is refused.
        await Assert.ThrowsAsync<ArgumentException>(() => banners.CreateBannerAsync(new Banner { OwnerMerchantId = Merchant, ImageUrl = " " }, Editor));
        // A Url link type with no link given is refused.
        await Assert.ThrowsAsync<ArgumentException>(() =>
            banners.CreateBannerAsync(new Banner { OwnerMerchantId = Merchant, ImageUrl = "a.png", LinkType = BannerLinkType.Url }, Editor));
        edit.LinkType = BannerLinkType.Product;
        // A Product link with no product given is refused on update as well.
        await Assert.ThrowsAsync<ArgumentException>(() => banners.UpdateBannerAsync(edit, User));
        edit.LinkType = BannerLinkType.None;
        edit.OwnerMerchantId = OtherMerchant;
        // Moving a banner to another merchant on update is refused as unauthorised rather than as
        // invalid.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => banners.UpdateBannerAsync(edit, User));
    }

    [Fact]
    public async Task BannerDeleteRemovesOnlyTheMerchantsBanner()
    {
        var banners = Get<BannerService>();
        var banner = await banners.CreateBannerAsync(NewBanner("gone"), Editor);

        // A delete under the wrong merchant returns false and leaves the banner; the owner's
        // delete succeeds, after which it can no longer be read.
        Assert.False(await banners.DeleteBannerAsync(banner.Id, OtherMerchant));
        Assert.True(await banners.DeleteBannerAsync(banner.Id, Merchant));
        Assert.Null(await banners.GetBannerByIdAsync(banner.Id, Merchant));
    }

    [Fact]
    public async Task ActiveBannersAreThoseOfThePlacementRunningNowInSortOrder()
    {
        var now = DateTime.UtcNow;
        // Of these, only first, second and third are active on home for Merchant now: off is
        // inactive, ended and later lie outside their dates, and category and other shop differ in
        // placement or merchant.
        await Seed(NewBanner("second", 2, start: now.AddDays(-1), end: now.AddDays(1)), NewBanner("first", 1), NewBanner("third", 3),
            NewBanner("off", 0, isActive: false), NewBanner("ended", 0, end: now.AddMinutes(-1)),
            NewBanner("later", 0, start: now.AddDays(1)), NewBanner("category", 0, placement: "category"),
            NewBanner("other shop", 0, merchant: OtherMerchant));

        // The limit of 2 keeps the two lowest sort orders, 1 and 2.
        var active = await Get<BannerService>().GetActiveBannersAsync(Merchant, "home", 2);

        Assert.Equal(["first", "second"], active.Select(b => b.Title));
    }

    [Fact]
    public async Task MerchantBannersArePagedFrom1WithTheirTotal()
    {
        await Seed(NewBanner("a", 1), NewBanner("b", 2), NewBanner("c", 3), NewBanner("off", 4, isActive: false),
            NewBanner("category", 5, placement: "category"));

        // Page 2 of size 2 over the three active home banners a, b and c holds only c; the
        // inactive and category banners are left out of the total.
        var (page2, total) = await Get<BannerService>().GetBannersByMerchantAsync(Merchant, "home", true, 2, 2);

        Assert.Equal(3, total);
        Assert.Equal("c", Assert.Single(page2).Title);
    }

    [Fact]
    public async Task ExpiringSoonAreActiveBannersEndingWithinTheDays()
    {
        var now = DateTime.UtcNow;
        await Seed(NewBanner("in 5 days", end: now.AddDays(5)), NewBanner("in 3 days", end: now.AddDays(3)),
            NewBanner("in 10 days", end: now.AddDays(10)), NewBanner("ended", end: now.AddDays(-1)),
            NewBanner("off", isActive: false, end: now.AddDays(2)), NewBanner("no end"));

        // Within the default window the 3- and 5-day banners are returned, earliest end first; the
        // 10-day one falls outside it, and the ended, inactive and endless ones are left out.
        var expiring = await Get<BannerService>().GetExpiringSoonAsync(Merchant);

        Assert.Equal(["in 3 days", "in 5 days"], expiring.Select(b => b.Title));
    }

    [Fact]
    public async Task SortOrderIsSetOneByOneOrInBulk()
    {
        var banners = Get<BannerService>();
        var a = await banners.CreateBannerAsync(NewBanner("a", 1), Editor);
        var b = await banners.CreateBannerAsync(NewBanner("b", 2), Editor);

        // The single update sets a to 9; the bulk one then sets a to 2 and b to 1.
        Assert.True(await banners.UpdateSortOrderAsync(a.Id, Merchant, 9));
        Assert.True(await banners.BulkUpdateSortOrderAsync(Merchant, new() { [a.Id] = 2, [b.Id] = 1 }));
        // A map naming an unknown id returns false, yet a's order reads 3 afterwards.
        Assert.False(await banners.BulkUpdateSortOrderAsync(Merchant, new() { [a.Id] = 3, [DbObjectId.NewId()] = 4 }));
        // Active banners come in sort order: b at 1, then a at 3.
        Assert.Equal(["b", "a"], (await banners.GetActiveBannersAsync(Merchant)).Select(x => x.Title));
        Assert.Equal(3, (await banners.GetBannerByIdAsync(a.Id, Merchant)).SortOrder);
        // A negative sort order throws; another merchant's update returns false.
        await Assert.ThrowsAsync<ArgumentException>(() => banners.UpdateSortOrderAsync(a.Id, Merchant, -1));
        Assert.False(await banners.UpdateSortOrderAsync(a.Id, OtherMerchant, 5));
    }

    [Fact]
    public async Task ToggleTakesABannerOutOfTheActiveListAndBack()
    {
        var banners = Get<BannerService>();
        var banner = await banners.CreateBannerAsync(NewBanner("toggled"), Editor);

        // Toggling off drops the banner from the active list and toggling on restores it; another
        // merchant's toggle returns false.
        Assert.True(await banners.ToggleActiveStatusAsync(banner.Id, Merchant, false));
        Assert.Empty(await banners.GetActiveBannersAsync(Merchant));
        Assert.True(await banners.ToggleActiveStatusAsync(banner.Id, Merchant, true));
        Assert.Single(await banners.GetActiveBannersAsync(Merchant));
        Assert.False(await banners.ToggleActiveStatusAsync(banner.Id, OtherMerchant, false));
    }

    [Fact]
    public async Task ImpressionsAndClicksAreCountedIntoTheAnalytics()
    {
        var banners = Get<BannerService>();
        var banner = await banners.CreateBannerAsync(NewBanner("counted"), Editor);

        // Four impressions and one click give a click-through rate of 1 / 4 × 100 = 25.0.
        for (var i = 0; i < 4; i++)
            Assert.True(await banners.TrackImpressionAsync(banner.Id));
        Assert.True(await banners.TrackClickAsync(banner.Id));
        var analytics = await banners.GetBannerAnalyticsAsync(banner.Id, Merchant);

        Assert.Equal((banner.Id, 4L, 1L, 25.0), (analytics.BannerId, analytics.Impressions, analytics.Clicks, analytics.ClickThroughRate));
        // Tracking an unknown banner returns false, and another merchant gets no analytics.
        Assert.False(await banners.TrackClickAsync(DbObjectId.NewId()));
        Assert.Null(await banners.GetBannerAnalyticsAsync(banner.Id, OtherMerchant));
    }

    // ---- site content and themes ----

    [Fact]
    public async Task SiteContentIsReadById()
    {
        var content = new SiteContent { WebsiteId = DbObjectId.NewId(), Title = "About us", Body = "<p>Hi</p>" };
        await Seed(content);

        // Content is read by its own id; an unknown id gives null rather than throwing.
        var read = await Get<Websites.SiteContentService>().GetSiteContentByIdAsync(content.Id);

        Assert.Equal("About us", read.Title);
        Assert.Null(await Get<Websites.SiteContentService>().GetSiteContentByIdAsync(DbObjectId.NewId()));
    }

    [Fact]
    public async Task WebsiteThemeIsReadByIdAndAnEmptyIdIsRefused()
    {
        // Settings is a dictionary on the new theme, filled by the collection initialiser.
        var theme = new WebsiteTheme { Name = "Dark", Settings = { ["primary"] = "#000" } };
        await Seed(theme);
        var themes = Get<WebsiteThemeService>();

        var read = await themes.GetSiteThemeAsync(theme.Id);

        Assert.Equal(("Dark", "#000"), (read.Name, read.Settings["primary"]));
        // An empty id is refused with ArgumentException instead of being looked up.
        await Assert.ThrowsAsync<ArgumentException>(() => themes.GetSiteThemeAsync(DbObjectId.Empty));
    }
}
