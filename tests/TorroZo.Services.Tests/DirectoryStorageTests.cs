/*
 * Runs the reference-data, address, category, file and setting services against the database and
 * checks what each lookup, update and delete returns. Each test builds a host, drops every
 * collection the class uses, and seeds either through the services or straight through DbCentre
 * queries. Two random merchant ids per instance let tests show that data created for one merchant
 * cannot be read, changed or removed with the other. SeedDirectoryAsync and SeedTreeAsync build
 * the shared fixtures. ReadContentAsync opens its own S3 client from the host's configuration, so
 * file tests check the object actually stored and not only what the service reports.
 */
using Amazon.Runtime;
using Amazon.S3;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common;
using TorroZo.Common.Directory;
using TorroZo.Common.Storage;
using TorroZo.Data.Repositories;
using TorroZo.Data.Repositories.Storage;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Directory;
using TorroZo.Services.Storage;
using TorroZo.Services.SystemSettings;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>Directory reference data, addresses, category trees, file items (content in the S3 stand-in) and system settings</summary>
[Collection("db")]
public class DirectoryStorageTests : IAsyncLifetime
{
    /// <summary>
    /// Adds one custom field so the category tests can check that typed category data is stored and
    /// read back.
    /// </summary>
    public class ShelfData : CategoryData
    {
        public string? Colour { get; set; }
    }

    private WebApplication _app = null!;
    private DbCentre _db = null!;
    /// <summary>
    /// New ids per test instance; the second one plays the merchant that must not see the first
    /// one's data.
    /// </summary>
    private readonly DbObjectId _merchant = DbObjectId.NewId();
    private readonly DbObjectId _otherMerchant = DbObjectId.NewId();

    public async Task InitializeAsync()
    {
        _app = TestHost.Build();
        _db = _app.Services.GetRequiredService<DbCentre>();
        // Dropped before each test so counts and orderings only see what that test seeds.
        foreach (var collection in new[] { "countries", "currencies", "languages", "addresses", "categories", "file_items", "system_settings", "product_media" })
            await _db.Database.DropCollectionAsync(collection);
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    private T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();

    private async Task SeedDirectoryAsync()
    {
        // Site 7 has United Kingdom and France, site 8 has France and Germany, and account 70 has
        // only United Kingdom; currencies and languages follow the same site and account pattern.
        await _db.GetQuery<Country>().InsertOneAsync(new Country { Name = "United Kingdom", TwoLetterIsoCode = "GB", ThreeLetterIsoCode = "GBR", SiteIds = [7], AccountIds = [70] });
        await _db.GetQuery<Country>().InsertOneAsync(new Country { Name = "France", TwoLetterIsoCode = "FR", ThreeLetterIsoCode = "FRA", SiteIds = [7, 8] });
        await _db.GetQuery<Country>().InsertOneAsync(new Country { Name = "Germany", TwoLetterIsoCode = "DE", ThreeLetterIsoCode = "DEU", SiteIds = [8] });
        await _db.GetQuery<Currency>().InsertOneAsync(new Currency { Name = "Pound Sterling", ThreeLetterCode = "GBP", SiteIds = [7] });
        await _db.GetQuery<Currency>().InsertOneAsync(new Currency { Name = "Euro", ThreeLetterCode = "EUR", SiteIds = [7, 8] });
        await _db.GetQuery<Language>().InsertOneAsync(new Language { Name = "English", Alpha2 = "en", Alpha3B = "eng", Alpha3T = "eng", SiteIds = [7], AccountIds = [70] });
        await _db.GetQuery<Language>().InsertOneAsync(new Language { Name = "German", Alpha2 = "de", Alpha3B = "ger", Alpha3T = "deu", SiteIds = [8] });
    }

    // ---------- countries, currencies, languages ----------

    [Fact]
    public async Task SiteQueriesListTheCountriesCurrenciesAndLanguagesEnabledForTheSite()
    {
        await SeedDirectoryAsync();

        // Site 7 sorted by name ascending gives France and then United Kingdom, which is why
        // countries[1] is looked up again by id below.
        var countries = await Get<CountryService>().GetCountriesAsync(new CountryQuery { SiteId = 7, Sort = "name asc" });
        var currencies = await Get<CurrencyService>().GetCurrenciesAsync(new CurrencyQuery { SiteId = 8 });
        // Only English carries account 70, so the account filter alone is expected to return just
        // it.
        var languages = await Get<LanguageService>().GetLanguagesAsync(new LanguageQuery { AccountId = 70 });

        Assert.Equal(["France", "United Kingdom"], countries.Select(c => c.Name));
        Assert.Equal("United Kingdom", (await Get<CountryService>().GetCountryByIdAsync(countries[1].Id))!.Name);
        Assert.Equal(["EUR"], currencies.Select(c => c.ThreeLetterCode));
        Assert.Equal(["English"], languages.Select(l => l.Name));
    }

    [Fact]
    public async Task DirectoryServiceListsLooksUpAndBundlesAllReferenceData()
    {
        await SeedDirectoryAsync();
        var directory = Get<DirectoryService>();

        // Without filters all three countries come back, sorted by name, so countries[1] is
        // Germany.
        var countries = await directory.GetCountriesAsync();
        var bundle = await directory.GetAllDirectoryDataAsync();

        Assert.Equal(["France", "Germany", "United Kingdom"], countries.Select(c => c.Name));
        Assert.Equal("Germany", (await directory.GetCountryAsync(countries[1].Id.ToString()))!.Name);
        Assert.Equal("France", (await directory.GetCountryByIsoCodeAsync("FRA"))!.Name);
        Assert.Equal("Pound Sterling", (await directory.GetCurrencyByIsoCodeAsync("GBP"))!.Name);
        // "ger" is the Alpha3B code, so the lookup is expected to match that field as well as the
        // others.
        Assert.Equal("German", (await directory.GetLanguageByIsoCodeAsync("ger"))!.Name);
        Assert.Equal("English", (await directory.GetLanguageAsync(bundle.Languages[0].Id.ToString()))!.Name);
        // The bundle holds every seeded record, sorted by name: three countries, two currencies
        // and two languages.
        Assert.Equal([3, 2, 2], new[] { bundle.Countries.Count, bundle.Currencies.Count, bundle.Languages.Count });
        Assert.Equal(["Euro", "Pound Sterling"], bundle.Currencies.Select(c => c.Name));
    }

    [Fact]
    public async Task DirectoryQueriesPageAndSortAndLanguagesNeedASiteOrAccount()
    {
        await SeedDirectoryAsync();

        // Sorted descending the order is United Kingdom, Germany, France; with 2 per page, page
        // index 1 is the second page and holds only France.
        var page = await Get<CountryService>().GetCountriesAsync(new CountryQuery { PageIndex = 1, PageSize = 2, Sort = "name desc" });
        // Site 7 and account 80 are applied together, and no country has account 80, so the result
        // is empty.
        var none = await Get<CountryService>().GetCountriesAsync(new CountryQuery { SiteId = 7, AccountId = 80 });

        Assert.Equal(["France"], page.Select(c => c.Name));
        Assert.Empty(none);
        // A language query with neither a site nor an account is rejected with an
        // ArgumentException instead of listing everything.
        await Assert.ThrowsAsync<ArgumentException>(() => Get<LanguageService>().GetLanguagesAsync(new LanguageQuery()));
    }

    // ---------- addresses ----------

    [Fact]
    public async Task AddressesAreKeptAndFoundByContactCustomerAndPurpose()
    {
        var addresses = Get<AddressService>();
        var contact = DbObjectId.NewId();
        var customer = DbObjectId.NewId();

        var billing = await addresses.CreateAddressAsync(new Address
        {
            Name = "Home", ContactId = contact, CustomerId = customer, OwnerId = customer, AddressPurpose = AddressPurpose.Billing,
            AddressLine1 = "1 High Street", TownCity = "Leeds", Country = "GB"
        }, _merchant);
        // Depot is linked to the customer only through OwnerId, not CustomerId or ContactId.
        await addresses.CreateAddressAsync(new Address { Name = "Depot", OwnerId = customer, AddressPurpose = AddressPurpose.Shipping }, _merchant);

        // The update object sets no ContactId or CustomerId, yet the address is still found by
        // both below, so those links are expected to survive the update.
        var updated = await addresses.UpdateAddressAsync(billing.Id, new Address { Name = "Office", AddressLine1 = "2 Mill Lane", TownCity = "York" }, _merchant);

        Assert.Equal("Office", updated!.Name);
        Assert.Equal("2 Mill Lane", (await addresses.GetAddressByIdAsync(billing.Id, _merchant))!.AddressLine1);
        Assert.Equal(["Office"], (await addresses.GetAddressesByContactIdAsync(contact, _merchant)).Select(a => a.Name));
        // Depot is not returned here, so the customer lookup goes by CustomerId; the purpose
        // lookup below still finds Depot through its owner.
        Assert.Equal(["Office"], (await addresses.GetAddressesByCustomerIdAsync(customer, _merchant)).Select(a => a.Name));
        Assert.Equal(["Depot"], (await addresses.GetAddressesByPurposeAsync(customer, AddressPurpose.Shipping, _merchant)).Select(a => a.Name));
        Assert.True(await addresses.DeleteAddressAsync(billing.Id, _merchant));
        Assert.Null(await addresses.GetAddressByIdAsync(billing.Id, _merchant));
    }

    [Fact]
    public async Task AnotherMerchantsAddressIsRefused()
    {
        var addresses = Get<AddressService>();
        var contact = DbObjectId.NewId();
        // Every call with the other merchant's id is expected to return null, empty or false, and
        // the last check shows the address was left unchanged.
        var address = await addresses.CreateAddressAsync(new Address { Name = "Home", ContactId = contact }, _merchant);

        Assert.Null(await addresses.GetAddressByIdAsync(address.Id, _otherMerchant));
        Assert.Empty(await addresses.GetAddressesByContactIdAsync(contact, _otherMerchant));
        Assert.Null(await addresses.UpdateAddressAsync(address.Id, new Address { Name = "Taken" }, _otherMerchant));
        Assert.False(await addresses.DeleteAddressAsync(address.Id, _otherMerchant));
        Assert.Equal("Home", (await addresses.GetAddressByIdAsync(address.Id, _merchant))!.Name);
    }

    // ---------- category trees ----------

    private async Task<(Category<ShelfData> Root, Category<ShelfData> Child, Category<ShelfData> Grandchild, Category<ShelfData> Other)> SeedTreeAsync(CategoryService<ShelfData> categories)
    {
        // Books gets SortOrder 1 so the top-level listing puts it after Clothes.
        var root = await categories.CreateCategoryAsync(new Category<ShelfData> { Name = "Clothes", Purpose = "shop", CategoryData = new ShelfData { Colour = "red" } }, _merchant);
        var other = await categories.CreateCategoryAsync(new Category<ShelfData> { Name = "Books", Purpose = "shop", SortOrder = 1 }, _merchant);
        var child = await categories.CreateCategoryAsync(new Category<ShelfData> { Name = "Shirts", Purpose = "shop", ParentId = root.Id }, _merchant);
        var grandchild = await categories.CreateCategoryAsync(new Category<ShelfData> { Name = "Linen", Purpose = "shop", ParentId = child.Id }, _merchant);
        return (root, child, grandchild, other);
    }

    [Fact]
    public async Task CategoryTreesAreBuiltWalkedAndMoved()
    {
        var categories = Get<CategoryService<ShelfData>>();
        var (root, child, grandchild, other) = await SeedTreeAsync(categories);
        // A category owned by the other merchant, which must stay out of every listing for the
        // first one.
        await categories.CreateCategoryAsync(new Category<ShelfData> { Name = "Foreign" }, _otherMerchant);

        Assert.Equal(["Clothes", "Books"], (await categories.GetCategoriesAsync(_merchant)).Select(c => c.Name));
        Assert.Equal(["Shirts"], (await categories.GetCategoriesAsync(_merchant, root.Id, "shop")).Select(c => c.Name));
        Assert.Equal("red", (await categories.GetCategoryByIdAsync(root.Id, _merchant))!.CategoryData!.Colour);
        // Ancestors are listed from the root down and include the category asked for.
        Assert.Equal(["Clothes", "Shirts", "Linen"], (await categories.GetCategoryWithAncestorsAsync(grandchild.Id, _merchant)).Select(c => c.Name));
        // Descendants exclude the starting category and include grandchildren.
        Assert.Equal(["Shirts", "Linen"], (await categories.GetDescendantsAsync(root.Id, _merchant)).Select(c => c.Name));

        // Moving Shirts under Books carries Linen along, so Linen's ancestors change and Clothes
        // is left without descendants.
        var moved = await categories.MoveCategoryAsync(child.Id, other.Id, _merchant);
        var renamed = await categories.UpdateCategoryAsync(other.Id, new Category<ShelfData> { Name = "Library", SortOrder = 1 }, _merchant);

        Assert.Equal(other.Id, moved!.ParentId);
        Assert.Equal("Library", renamed!.Name);
        Assert.Equal(["Library", "Shirts", "Linen"], (await categories.GetCategoryWithAncestorsAsync(grandchild.Id, _merchant)).Select(c => c.Name));
        Assert.Empty(await categories.GetDescendantsAsync(root.Id, _merchant));
        // Clothes can be deleted only now, because it no longer has children.
        Assert.True(await categories.DeleteCategoryAsync(root.Id, _merchant));
        Assert.Null(await categories.GetCategoryByIdAsync(root.Id, _merchant));
    }

    [Fact]
    public async Task CategoryLoopsAndDeletingAParentAreRefusedAndTreesStayWithinTheMerchant()
    {
        var categories = Get<CategoryService<ShelfData>>();
        var (root, child, grandchild, _) = await SeedTreeAsync(categories);

        // Moving a category under its own grandchild or under itself would create a loop, and the
        // same parent change made through an update is refused too.
        await Assert.ThrowsAsync<InvalidOperationException>(() => categories.MoveCategoryAsync(root.Id, grandchild.Id, _merchant));
        await Assert.ThrowsAsync<InvalidOperationException>(() => categories.MoveCategoryAsync(root.Id, root.Id, _merchant));
        await Assert.ThrowsAsync<InvalidOperationException>(() => categories.UpdateCategoryAsync(root.Id, new Category<ShelfData> { Name = "Clothes", ParentId = grandchild.Id }, _merchant));
        // Shirts still has Linen below it, so deleting it is refused.
        await Assert.ThrowsAsync<InvalidOperationException>(() => categories.DeleteCategoryAsync(child.Id, _merchant));
        Assert.Null(await categories.GetCategoryByIdAsync(root.Id, _otherMerchant));
        // For the other merchant these calls return null, false or empty instead of throwing, and
        // the last check shows the tree is unchanged.
        Assert.Null(await categories.MoveCategoryAsync(child.Id, null, _otherMerchant));
        Assert.False(await categories.DeleteCategoryAsync(grandchild.Id, _otherMerchant));
        Assert.Empty(await categories.GetDescendantsAsync(root.Id, _otherMerchant));
        Assert.Equal(["Shirts", "Linen"], (await categories.GetDescendantsAsync(root.Id, _merchant)).Select(c => c.Name));
    }

    // ---------- file items ----------

    private static MemoryStream Content(string text) => new(Encoding.UTF8.GetBytes(text));

    /// <summary>Reads the stored content straight from the bucket the program is configured with</summary>
    private async Task<string> ReadContentAsync(DbObjectId id)
    {
        var s3 = _app.Configuration.GetSection("Storage:S3");
        // Builds a client from the same configuration section the program uses; ForcePathStyle
        // puts the bucket name in the URL path instead of the host name.
        using var client = new AmazonS3Client(new BasicAWSCredentials(s3["AccessKey"], s3["SecretKey"]),
            new AmazonS3Config { ServiceURL = s3["ServiceURL"], ForcePathStyle = true });
        // The object key is the file item's id as a string, so the test expects the service to
        // store content under that key.
        using var response = await client.GetObjectAsync(s3["BucketName"], id.ToString());
        return await new StreamReader(response.ResponseStream).ReadToEndAsync();
    }

    [Fact]
    public async Task FileItemsKeepMetadataInMongoAndContentInS3()
    {
        var files = Get<FileItemService>();
        var item = await files.CreateFileItemAsync(new FileItem
        {
            OwnerMerchantId = _merchant, StorageType = StorageType.Media, FileName = "logo.txt", ContentType = "text/plain",
            DirectAccessPath = "/media/logo.txt"
        }, Content("first logo"));

        Assert.Equal("first logo", await ReadContentAsync(item!.Id));
        // "first logo" is 10 UTF-8 bytes, so Size records the uploaded byte count.
        Assert.Equal(10, (await files.GetFileItemByIdAsync(item.Id))!.Size);
        Assert.Equal(item.Id, (await files.GetFileItemByPathAsync(_merchant, StorageType.Media, "/media/logo.txt"))!.Id);
        Assert.Equal(["logo.txt"], (await files.GetFileItemsByFolderAsync(_merchant, StorageType.Media)).Select(f => f.FileName));

        item.FileName = "logo-v2.txt";
        // The update replaces both the stored content and the file name in one call.
        await files.UpdateFileItemAsync(item, Content("second logo"));
        Assert.Equal("second logo", await ReadContentAsync(item.Id));
        Assert.Equal("logo-v2.txt", (await files.GetFileItemByIdAsync(item.Id))!.FileName);

        // Delete is expected to keep the record with status Inactive while removing it from folder
        // listings and path lookups.
        Assert.True(await files.DeleteFileItemAsync(item.Id));
        Assert.Equal(EntityStatus.Inactive, (await files.GetFileItemByIdAsync(item.Id))!.Status);
        Assert.Empty(await files.GetFileItemsByFolderAsync(_merchant, StorageType.Media));
        Assert.Null(await files.GetFileItemByPathAsync(_merchant, StorageType.Media, "/media/logo.txt"));
    }

    [Fact]
    public async Task FileFoldersArePerMerchantAndTypeAndPagedAndEmptyContentIsRefused()
    {
        var files = Get<FileItemService>();
        foreach (var (merchant, type, name) in new[]
                 {
                     (_merchant, StorageType.Media, "a"), (_merchant, StorageType.Media, "b"), (_merchant, StorageType.Media, "c"),
                     (_merchant, StorageType.Document, "d"), (_otherMerchant, StorageType.Media, "e")
                 })
            await files.CreateFileItemAsync(new FileItem { OwnerMerchantId = merchant, StorageType = type, FileName = name }, Content(name));

        // Items a, b and c were created in that order; the listing returns newest first, so page 0
        // of size 2 is c and b and page 1 is a.
        Assert.Equal(["c", "b"], (await files.GetFileItemsByFolderAsync(_merchant, StorageType.Media, 0, 2)).Select(f => f.FileName));
        Assert.Equal(["a"], (await files.GetFileItemsByFolderAsync(_merchant, StorageType.Media, 1, 2)).Select(f => f.FileName));
        // The folder is keyed by merchant and storage type, so the Document item and the other
        // merchant's Media item are left out.
        Assert.Equal(["d"], (await files.GetFileItemsByFolderAsync(_merchant, StorageType.Document)).Select(f => f.FileName));
        // An empty stream is refused with null, as is an update for an id that was never stored.
        Assert.Null(await files.CreateFileItemAsync(new FileItem { OwnerMerchantId = _merchant }, new MemoryStream()));
        Assert.Null(await files.UpdateFileItemAsync(new FileItem { Id = DbObjectId.NewId() }, Content("orphan")));
    }

    [Fact]
    public async Task ProductMediaComeInDisplayOrder()
    {
        // Product 5 gets front at position 1 and back at position 2, inserted in reverse; product
        // 6 must not appear.
        foreach (var (product, order, alt) in new[] { (5L, 2, "back"), (5L, 1, "front"), (6L, 0, "other") })
            await _db.GetQuery<ProductMedia>().InsertOneAsync(new ProductMedia { ProductId = product, DisplayOrder = order, AltText = alt, FileItemId = DbObjectId.NewId() });

        var media = await Get<StorageService>().GetProductMediaAsync(new ProductMediaQuery { ProductId = 5 });

        // Media are returned by ascending DisplayOrder, not insertion order.
        Assert.Equal(["front", "back"], media.Select(m => m.AltText));
    }

    // ---------- system settings ----------

    [Fact]
    public async Task SystemSettingsAreKeptFoundSearchedAndDeleted()
    {
        var settings = Get<SystemSettingService>();
        await settings.CreateOrUpdateSettingAsync(new SystemSetting { Key = "mail.sender", Value = "shop@example.test", Category = "Mail" });
        await settings.BulkUpdateSettingsAsync(
        [
            new SystemSetting { Key = "mail.port", Value = "25", Category = "Mail" },
            new SystemSetting { Key = "tax.rate", Value = "20", Category = "Tax", Description = "VAT in percent" }
        ]);

        // All settings come back sorted by key.
        Assert.Equal(["mail.port", "mail.sender", "tax.rate"], (await settings.GetAllSettingsAsync()).Select(s => s.Key));
        Assert.Equal("25", (await settings.GetSettingByKeyAsync("mail.port"))!.Value);
        Assert.Equal(["mail.port", "mail.sender"], (await settings.GetSettingsByCategoryAsync("Mail")).Select(s => s.Key));
        // Search ignores case and looks at the description ("VAT in percent") and the value, and a
        // blank search returns every setting.
        Assert.Equal(["tax.rate"], (await settings.SearchSettingsAsync("vat")).Select(s => s.Key));
        Assert.Equal(["mail.sender"], (await settings.SearchSettingsAsync("EXAMPLE")).Select(s => s.Key));
        Assert.Equal(3, (await settings.SearchSettingsAsync(" ")).Count);
        Assert.True(await settings.DeleteSettingAsync("mail.port"));
        Assert.Null(await settings.GetSettingByKeyAsync("mail.port"));
        // A second delete of the same key reports false because nothing is left to remove.
        Assert.False(await settings.DeleteSettingAsync("mail.port"));
    }

    [Fact]
    public async Task SavingAnExistingKeyUpdatesItInPlace()
    {
        var settings = Get<SystemSettingService>();
        // The first save is Inactive; the short delay makes the second save's modified time
        // measurably later.
        var first = await settings.CreateOrUpdateSettingAsync(new SystemSetting { Key = "theme", Value = "light", Status = EntityStatus.Inactive });
        await Task.Delay(20);

        var second = await settings.CreateOrUpdateSettingAsync(new SystemSetting { Key = "theme", Value = "dark" });
        var stored = await settings.GetSettingByKeyAsync("theme");

        // Saving an existing key updates the same document, and the status becomes Active because
        // the second save sets no status.
        Assert.Equal(first.Id, second.Id);
        Assert.Single(await settings.GetAllSettingsAsync());
        Assert.Equal("dark", stored!.Value);
        Assert.Equal(EntityStatus.Active, stored.Status);
        // The created time is compared within 1 ms, since stored dates keep only millisecond
        // precision.
        Assert.Equal(first.CreatedOnUtc, stored.CreatedOnUtc, TimeSpan.FromMilliseconds(1));
        Assert.True(stored.ModifiedOnUtc > first.ModifiedOnUtc);
    }
}
