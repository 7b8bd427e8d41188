/*
 * Runs the population, refresh, cascade and sync-strategy services against a live database and
 * checks the denormalized fields they write onto orders, shipments and related entities.
 * InitializeAsync builds a host, drops the sync collections, then seeds one customer, one order
 * pointing at it and two lines for that order; most tests rely on these seeded ids. Populate
 * resolves either the data-sync or the platform population service and hands back its generic
 * populate method, so a theory runs the same assertions against both. Later tests rename the
 * customer, run a refresh, cascade or strategy, and read the stored document back to see what was
 * written.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb.DataTypes;
using Xunit;
using DataSyncPopulation = TorroZo.Services.DataSync.DataPopulationService<TorroZo.Data.Repositories.DbCentre>;
using PlatformPopulation = TorroZo.Services.Restme.DataPopulationService;

namespace TorroZo.Services.Tests;

/// <summary>
/// Tests in the same xUnit collection run one after another, so a test dropping and reseeding
/// shared collections cannot overlap another one using them.
/// </summary>
[Collection("db")]
public class DataSyncTests : IAsyncLifetime
{
    /// <summary>
    /// xUnit makes a new instance and calls InitializeAsync for each test, so every test gets its
    /// own host and a freshly seeded customer and order.
    /// </summary>
    private WebApplication _app = null!;
    private DbCentre _db = null!;
    private SyncCustomer _ada = null!;
    private SyncOrder _order = null!;

    public async Task InitializeAsync()
    {
        _app = TestHost.Build();
        _db = _app.Services.GetRequiredService<DbCentre>();
        // Clears the collections these tests write to, so each test starts with only the rows
        // seeded below.
        foreach (var collection in new[] { "sync_customers", "sync_orders", "sync_order_lines", "sync_legacy_orders", "sync_shipments" })
            await _db.Database.DropCollectionAsync(collection);
        // These values are checked field by field after population: name, the decimal limit
        // 1250.75, the rating 4.5, the tier and the single tag.
        _ada = await _db.GetQuery<SyncCustomer>().InsertOneAsync(new SyncCustomer { Name = "Ada", CreditLimit = 1250.75m, Tier = "gold", Rating = 4.5, Tags = ["vip"] });
        _order = await _db.GetQuery<SyncOrder>().InsertOneAsync(new SyncOrder { CustomerId = _ada.Id });
        // Two lines are seeded so the list field on the order gets both, and the last-line field
        // can be told apart by its Sku A-2.
        await _db.GetQuery<SyncOrderLine>().InsertOneAsync(new SyncOrderLine { OrderId = _order.Id, Sku = "A-1" });
        await _db.GetQuery<SyncOrderLine>().InsertOneAsync(new SyncOrderLine { OrderId = _order.Id, Sku = "A-2" });
    }

    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// Any service string other than "datasync" selects the platform service; the method group
    /// becomes a delegate that populates one entity in place.
    /// </summary>
    private Func<T, Task> Populate<T>(string service) where T : TorroZo.Data.BaseEntity => service == "datasync"
        ? _app.Services.GetRequiredService<DataSyncPopulation>().PopulateDenormalizedFieldsAsyncGeneric
        : _app.Services.GetRequiredService<PlatformPopulation>().PopulateDenormalizedFieldsAsyncGeneric;

    [Theory]
    [InlineData("datasync")]
    [InlineData("platform")]
    public async Task PopulatesSingleFieldWholeDocumentListAndQueryForms(string service)
    {
        // The order is reloaded from the database, and Referrer is given only an Id, so the test
        // can show that population fills the rest of the referenced customer from that id.
        var order = await _db.GetQuery<SyncOrder>().Where(o => o.Id == _order.Id).FirstOrDefaultAsync();
        order!.Referrer = new SyncCustomer { Id = _ada.Id };

        await Populate<SyncOrder>(service)(order!);

        Assert.Equal("Ada", order!.CustomerName);
        Assert.Equal(1250.75m, order.CustomerCreditLimit);
        Assert.Equal(4.5, order.CustomerRating);
        Assert.Equal(["vip"], order.CustomerTags!);
        Assert.Equal(_ada.Id, order.Customer!.Id);
        Assert.Equal("gold", order.Customer.Tier);
        // The Skus are sorted before comparing, so the check does not depend on the order the
        // lines come back in.
        Assert.Equal(new[] { "A-1", "A-2" }, order.Lines!.Select(l => l.Sku).OrderBy(s => s));
        Assert.Equal("Ada", order.GoldCustomerName);
        Assert.Equal("Ada", order.Referrer!.Name);
        Assert.Equal("A-2", Assert.Single(order.LastLine!).Sku);
    }

    [Theory]
    [InlineData("datasync")]
    [InlineData("platform")]
    public async Task AMissingSourceLeavesTheTypeDefault(string service)
    {
        // Neither id exists in the database, and the stale values are set first to show that
        // population overwrites them with null and 0 rather than leaving them.
        var order = new SyncOrder { Id = DbObjectId.NewId(), CustomerId = DbObjectId.NewId(), CustomerName = "stale", CustomerCreditLimit = 9 };

        await Populate<SyncOrder>(service)(order);

        Assert.Null(order.CustomerName);
        Assert.Equal(0m, order.CustomerCreditLimit);
        Assert.Null(order.Customer);
    }

    [Theory]
    [InlineData("datasync")]
    [InlineData("platform")]
    public async Task PascalCaseEntitiesMatchOnTheirPropertyNames(string service)
    {
        // This collection is not in the InitializeAsync list, so it is dropped here before the
        // single line is seeded.
        await _db.Database.DropCollectionAsync("sync_pascal_lines");
        await _db.GetQuery<SyncPascalLine>().InsertOneAsync(new SyncPascalLine { OrderId = _order.Id, Sku = "P-1" });
        var shipment = new SyncPascalShipment { Id = DbObjectId.NewId(), OrderId = _order.Id };

        await Populate<SyncPascalShipment>(service)(shipment);

        Assert.Equal("P-1", Assert.Single(shipment.Lines!).Sku);
    }

    [Fact]
    public async Task AReferenceValueWithAnApostropheNarrowsAWrittenQuery()
    {
        await _db.GetQuery<SyncCustomer>().InsertOneAsync(new SyncCustomer { Name = "O'Brien", CreditLimit = 80m, Tier = "gold" });
        // The apostrophe in the name is expected not to break the platform service's query, which
        // must still find the customer and copy its limit of 80.
        var note = new SyncNote { Id = DbObjectId.NewId(), Name = "O'Brien" };

        await Populate<SyncNote>("platform")(note);

        Assert.Equal(80m, note.CreditLimit);
    }

    [Fact]
    public async Task TypesCopyingEachOtherAsWholeDocumentsArePopulatedOnce()
    {
        var a = new SyncPairA { Id = DbObjectId.NewId(), PartnerId = DbObjectId.NewId() };
        // B points back at A, so copying one whole document into the other could recurse without
        // end; WaitAsync turns such a hang into a TimeoutException after 30 seconds.
        await _db.GetQuery<SyncPairB>().InsertOneAsync(new SyncPairB { Id = a.PartnerId, PartnerId = a.Id });
        await _db.GetQuery<SyncPairA>().InsertOneAsync(new SyncPairA { Id = a.Id, PartnerId = a.PartnerId });

        await Populate<SyncPairA>("datasync")(a).WaitAsync(TimeSpan.FromSeconds(30));

        // A's partner is populated and carries its own partner, whose id leads back to A.
        Assert.Equal(a.Id, a.Partner!.Partner!.Id);
    }

    private async Task<SyncOrder> StoredOrder(DbObjectId id) => (await _db.GetQuery<SyncOrder>().Where(o => o.Id == id).FirstOrDefaultAsync())!;

    [Fact]
    public async Task RefreshRepopulatesAndWritesBack()
    {
        var second = await _db.GetQuery<SyncOrder>().InsertOneAsync(new SyncOrder { CustomerId = _ada.Id });

        // Refresh takes the id as a string and writes the result back, which the next line
        // confirms by reading the stored order.
        await _app.Services.GetRequiredService<DataSyncPopulation>().RefreshEntityAsync<SyncOrder>(_order.Id.ToString());
        Assert.Equal("Ada", (await StoredOrder(_order.Id)).CustomerName);

        await _db.GetQuery<SyncCustomer>().Where(c => c.Id == _ada.Id).Set(c => c.Name, "Ada L.").UpdateAsync();
        // After the rename, both orders are refreshed in one call; the second order has no lines,
        // so its list is expected to be empty rather than null.
        await _app.Services.GetRequiredService<PlatformPopulation>().RefreshEntitiesAsync<SyncOrder>(new[] { _order.Id.ToString(), second.Id.ToString() });
        Assert.Equal("Ada L.", (await StoredOrder(_order.Id)).CustomerName);
        Assert.Empty((await StoredOrder(second.Id)).Lines!);
        Assert.Equal(1250.75m, (await StoredOrder(second.Id)).CustomerCreditLimit);
    }

    private async Task RenameAda(string name) =>
        await _db.GetQuery<SyncCustomer>().Where(c => c.Id == _ada.Id).Set(c => c.Name, name).UpdateAsync();

    [Fact]
    public async Task EachCascadeServiceResyncsTheDependentsOfAChangedSource()
    {
        var shipment = await _db.GetQuery<SyncShipment>().InsertOneAsync(new SyncShipment { OrderId = _order.Id });
        var legacy = await _db.GetQuery<SyncLegacyOrder>().InsertOneAsync(new SyncLegacyOrder { CustomerId = _ada.Id });
        var id = _ada.Id.ToString();
        // Each of the three cascade services is keyed by a name that is also written as the
        // customer's name before its run, so the stored value shows which run wrote it.
        var cascades = new Dictionary<string, Func<Task<bool>>>
        {
            ["non-generic"] = async () => (await _app.Services.GetRequiredService<TorroZo.Services.DataSync.CascadeUpdateService>()
                .TriggerCascadeUpdatesAsync(nameof(SyncCustomer), id, "sync_customers")).Success,
            ["generic"] = async () => (await _app.Services.GetRequiredService<TorroZo.Services.DataSync.CascadeUpdateService<DbCentre>>()
                .TriggerCascadeUpdatesAsync(nameof(SyncCustomer), id, "sync_customers")).Success,
            ["platform"] = async () => (await _app.Services.GetRequiredService<TorroZo.Services.Platform.DataSync.CascadeUpdateService<DbCentre>>()
                .TriggerCascadeUpdatesAsync(nameof(SyncCustomer), id, "sync_customers")).Success,
        };
        foreach (var (name, cascade) in cascades)
        {
            await RenameAda(name);
            Assert.True(await cascade());
            Assert.Equal(name, (await StoredOrder(_order.Id)).CustomerName);
            Assert.Equal(name, (await _db.GetQuery<SyncShipment>().Where(s => s.Id == shipment.Id).FirstOrDefaultAsync())!.CustomerName);
        }

        await RenameAda("older");
        // The older cascade service returns the entities it touched; both sides are sorted so the
        // check ignores the order they were reported in.
        var result = await _app.Services.GetRequiredService<TorroZo.Services.DataSync.Core.CascadeUpdateService>()
            .TriggerCascadeUpdatesAsync(nameof(SyncCustomer), id, "sync_customers");
        Assert.True(result.Success);
        // the older cascade reaches both the [DbCollection] entities and the Restme-marked one
        Assert.Equal(new[] { _order.Id.ToString(), legacy.Id.ToString() }.Order(), result.AffectedEntities.Select(e => e.EntityId).Order());
        Assert.Equal("older", (await StoredOrder(_order.Id)).CustomerName);
        Assert.Equal("older", (await _db.GetQuery<SyncLegacyOrder>().Where(o => o.Id == legacy.Id).FirstOrDefaultAsync())!.CustomerName);
    }

    [Fact]
    public async Task CascadeStopsAtTheDepthLimitAndDoesNotRevisit()
    {
        var cascade = _app.Services.GetRequiredService<TorroZo.Services.DataSync.CascadeUpdateService>();
        var id = _ada.Id.ToString();
        await RenameAda("unseen");

        // A starting depth of 5 is expected to stop at once, and a visited set already holding the
        // "type:id" key is expected to be reported as a circular dependency.
        var deep = await cascade.TriggerCascadeUpdatesAsync(nameof(SyncCustomer), id, "sync_customers", cascadeDepth: 5);
        var seen = await cascade.TriggerCascadeUpdatesAsync(nameof(SyncCustomer), id, "sync_customers",
            visitedEntities: new HashSet<string> { $"{nameof(SyncCustomer)}:{id}" });

        Assert.Equal("MaxDepthReached", deep.StoppedReason);
        Assert.Equal("CircularDependencyDetected", seen.StoppedReason);
        // The seeded order was never populated, so a null name shows that neither stopped run
        // wrote anything.
        Assert.Null((await StoredOrder(_order.Id)).CustomerName);
    }

    [Theory]
    [InlineData(typeof(OrderSync))]
    [InlineData(typeof(GenericOrderSync))]
    [InlineData(typeof(LegacyOrderSync))]
    [InlineData(typeof(PlatformOrderSync))]
    public async Task StrategySavesOnlyOnChangeOrForceAndReportsMissingEntities(Type strategyType)
    {
        // ActivatorUtilities builds each strategy with its constructor arguments taken from the
        // container; dynamic lets the same calls run on all four types.
        dynamic strategy = ActivatorUtilities.CreateInstance(_app.Services, strategyType);
        // The legacy strategy works on legacy orders, so it needs a legacy document of its own;
        // the others use the seeded order.
        var id = strategyType == typeof(LegacyOrderSync)
            ? (await _db.GetQuery<SyncLegacyOrder>().InsertOneAsync(new SyncLegacyOrder { CustomerId = _ada.Id })).Id.ToString()
            : _order.Id.ToString();

        // The first run finds stale fields and saves, the second finds nothing new, the third
        // forces a save, then an unknown id and an empty id are tried.
        dynamic first = await strategy.ExecuteAsync(id);
        dynamic second = await strategy.ExecuteAsync(id);
        dynamic forced = await strategy.ExecuteAsync(id, true);
        dynamic missing = await strategy.ExecuteAsync(DbObjectId.NewId().ToString());
        dynamic empty = await strategy.ExecuteAsync("");

        Assert.True(first.Success && first.HasChanges);
        Assert.True(second.Success);
        Assert.False(second.HasChanges);
        Assert.True(forced.Success);
        Assert.False(missing.EntityFound);
        Assert.False(empty.Success);
        Assert.True(strategy.CanHandle(strategy.EntityType));
        Assert.False(strategy.CanHandle("SyncInvoice"));
    }

    [Fact]
    public async Task GenericAndTypeAwareStrategiesSyncByCompileTimeAndRunTimeType()
    {
        // The generic strategy takes the entity type as a type argument at compile time, while the
        // type-aware one takes its full name as a string at run time.
        var generic = _app.Services.GetRequiredService<TorroZo.Services.DataSync.GenericDataSyncStrategy>();
        var typeAware = _app.Services.GetRequiredService<TorroZo.Services.Platform.DataSync.TypeAwareDataSyncStrategy<DbCentre>>();

        Assert.True((await generic.ExecuteAsync<SyncOrder>(_order.Id.ToString())).Success);
        Assert.Equal("Ada", (await StoredOrder(_order.Id)).CustomerName);
        await RenameAda("Ada B.");
        Assert.True((await typeAware.ExecuteAsync(typeof(SyncOrder).FullName!, _order.Id.ToString())).Success);
        Assert.Equal("Ada B.", (await StoredOrder(_order.Id)).CustomerName);

        Assert.True(generic.CanHandle(typeof(SyncOrder).FullName!));
        // Called without a type argument, the generic strategy is expected to fail rather than
        // guess a type.
        Assert.False((await generic.ExecuteAsync(_order.Id.ToString())).Success);
        Assert.Contains(_app.Services.GetServices<TorroZo.Services.DataSync.IDataSyncStrategy>(), s => s is TorroZo.Services.DataSync.TypeAwareDataSyncStrategy);
    }
}
