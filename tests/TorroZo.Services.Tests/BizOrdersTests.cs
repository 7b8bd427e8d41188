/*
 * Integration tests for a merchant's stock ledger and for sales orders placed against it, run
 * through services resolved from a test host against a real database. Each test starts from
 * dropped collections and a fixed seed: two merchants, three customers, and stock of 10 base
 * kettles, 3 red-variant kettles and 2 toasters, all with nothing reserved. Order creation, status
 * changes and deletion are checked by reading stock levels back afterwards, so each assertion
 * pairs an order action with the available/reserved split it should leave.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Biz.Inventory;
using TorroZo.Common.Biz.Sales;
using TorroZo.Common.Biz.Shipping;
using TorroZo.Common.Core.Accounts;
using TorroZo.Common.Directory;
using TorroZo.Common.Payments;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Biz.Inventory;
using TorroZo.Services.Biz.Sales;
using TorroZo.Services.Core.Accounts;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>Biz stock ledger (levels, reserve/commit/release, add/adjust, history) and sales orders placed against it</summary>
[Collection("db")]
public class BizOrdersTests : IAsyncLifetime
{
    /// <summary>
    /// Built fresh in InitializeAsync; xUnit creates a new class instance per test, so no host is
    /// shared between tests.
    /// </summary>
    private WebApplication _app = null!;
    private DbCentre _db = null!;
    /// <summary>
    /// A second merchant exists so every read and write can be checked for refusing data that
    /// belongs to another merchant.
    /// </summary>
    private readonly DbObjectId _merchant = DbObjectId.NewId(), _otherMerchant = DbObjectId.NewId();
    private readonly DbObjectId _alice = DbObjectId.NewId(), _bob = DbObjectId.NewId(), _eve = DbObjectId.NewId();
    /// <summary>
    /// The variant id is only meaningful together with the kettle; it marks a separate stock record
    /// for the same product.
    /// </summary>
    private readonly DbObjectId _kettle = DbObjectId.NewId(), _toaster = DbObjectId.NewId(), _red = DbObjectId.NewId();

    /// <summary>
    /// GetRequiredService throws if the type is not registered, so a missing registration fails the
    /// test at the call rather than later with a null.
    /// </summary>
    private T Get<T>() where T : notnull => _app.Services.GetRequiredService<T>();
    /// <summary>
    /// Resolved on each access instead of cached, so it always comes from the current test's host.
    /// </summary>
    private ProductStockService Stock => Get<ProductStockService>();
    private SalesOrderService Orders => Get<SalesOrderService>();

    /// <summary>
    /// Dropping the collections makes order numbering restart at 0001 and keeps stock counts exact;
    /// the "db" collection runs these tests one at a time because they share one database.
    /// </summary>
    public async Task InitializeAsync()
    {
        _app = TestHost.Build();
        _db = Get<DbCentre>();
        foreach (var type in new[] { typeof(ProductStock), typeof(ProductStockOperationLog), typeof(SalesOrder), typeof(Customer), typeof(Merchant) })
            await _db.Database.DropCollectionAsync(MongoDbCentre.GetCollectionName(type));
        // the merchant numbers its orders with the retail patterns ("RTL-{YYYYMMDD}-{####}"); the other has none
        await _db.GetQuery<Merchant>().InsertOneAsync(new Merchant { Id = _merchant, Name = "Shop", NumberGenerationPatterns = NumberPatternExamples.GetRetailPatterns() });
        // Given no number patterns, and not used to place orders here.
        await _db.GetQuery<Merchant>().InsertOneAsync(new Merchant { Id = _otherMerchant, Name = "Other shop" });
        await _db.GetQuery<Customer>().InsertOneAsync(new Customer { Id = _alice, OwnerMerchantId = _merchant, Name = "Alice Archer" });
        await _db.GetQuery<Customer>().InsertOneAsync(new Customer { Id = _bob, OwnerMerchantId = _merchant, Name = "Bob Baker" });
        // This customer belongs to the other merchant and is used to check that an order for a
        // foreign customer is refused.
        await _db.GetQuery<Customer>().InsertOneAsync(new Customer { Id = _eve, OwnerMerchantId = _otherMerchant, Name = "Eve" });
        // No reserved quantity is set, and the tests expect it to read back as 0.
        await _db.GetQuery<ProductStock>().InsertOneAsync(new ProductStock { OwnerMerchantId = _merchant, ProductId = _kettle, AvailableQuantity = 10, CreatedOnUtc = DateTime.UtcNow });
        await _db.GetQuery<ProductStock>().InsertOneAsync(new ProductStock { OwnerMerchantId = _merchant, ProductId = _kettle, ProductVariantId = _red, AvailableQuantity = 3, CreatedOnUtc = DateTime.UtcNow });
        await _db.GetQuery<ProductStock>().InsertOneAsync(new ProductStock { OwnerMerchantId = _merchant, ProductId = _toaster, AvailableQuantity = 2, CreatedOnUtc = DateTime.UtcNow });
    }

    /// <summary>
    /// Disposing the host releases the services it created for this test.
    /// </summary>
    public async Task DisposeAsync() => await _app.DisposeAsync();

    /// <summary>
    /// Always reads the first merchant's record; the null-forgiving operator means a missing record
    /// would fail with a NullReferenceException, not with a tuple.
    /// </summary>
    private async Task<(decimal Available, decimal Reserved)> LevelOf(DbObjectId product, DbObjectId? variant = null)
    {
        var stock = (await Stock.GetStockLevelAsync(product, variant, _merchant))!;
        return (stock.AvailableQuantity, stock.ReservedQuantity);
    }

    /// <summary>
    /// Each item gets a new id; the name only matters for lines with no product.
    /// </summary>
    private static SalesOrderItem Line(DbObjectId? product, decimal quantity, string? name = null) =>
        new() { Id = DbObjectId.NewId(), ProductId = product, Quantity = quantity, ProductName = name };

    /// <summary>
    /// Every order shares the same billing phone and a unit price of 5, and a line with no product
    /// is named "Gift wrap", which the phone search and stock checks below rely on.
    /// </summary>
    private CreateSalesOrderDto NewOrder(DbObjectId customer, string email, params (DbObjectId? Product, decimal Quantity)[] lines) => new()
    {
        CustomerId = customer,
        BillingAddress = new Address { ContactEmail = email, ContactPhoneNumber = "+44 20 7946 0000", TownCity = "London" },
        ShippingAddress = new Address { ContactEmail = email, TownCity = "London" },
        Currency = new Currency { ThreeLetterCode = "GBP" },
        PaymentMethod = PaymentMethod.Card,
        Items = lines.Select(l => new CreateSalesOrderItemDto { ProductId = l.Product, ProductName = l.Product == null ? "Gift wrap" : "Item", Quantity = l.Quantity, UnitPriceExclTax = 5 }).ToList()
    };

    // ---------- stock ----------

    [Fact]
    public async Task StockLevelsAndAvailabilityAreRead()
    {
        // A query by product returns both the base record and the red-variant record.
        var levels = await Stock.GetProductStockLevelsAsync(new ProductStockQuery { ProductId = _kettle });

        // Sorted here so the assertion does not depend on the order the service returns records
        // in.
        Assert.Equal([10m, 3m], levels.Select(s => s.AvailableQuantity).Order().Reverse());
        Assert.Equal((10m, 0m), await LevelOf(_kettle));
        Assert.Equal((3m, 0m), await LevelOf(_kettle, _red));
        // Asking for exactly the available 10 counts as available, and 11 does not.
        Assert.True(await Stock.CheckStockAvailabilityAsync(_kettle, null, 10, _merchant));
        Assert.False(await Stock.CheckStockAvailabilityAsync(_kettle, null, 11, _merchant));
        // The other merchant holds no kettle record, so even 1 is unavailable.
        Assert.False(await Stock.CheckStockAvailabilityAsync(_kettle, null, 1, _otherMerchant));
        // An unknown product yields null rather than an exception.
        Assert.Null(await Stock.GetStockLevelAsync(DbObjectId.NewId(), null, _merchant));
        // A query with no product id is rejected with ArgumentException.
        await Assert.ThrowsAsync<ArgumentException>(() => Stock.GetProductStockLevelsAsync(new ProductStockQuery()));
    }

    [Fact]
    public async Task ReserveCommitAndReleaseMoveQuantitiesThroughAnOrdersLife()
    {
        var shipped = DbObjectId.NewId();
        // Reserving moves quantity from available to reserved (kettle 10 to 7 available, 3
        // reserved), and the line without a product moves no stock and raises no error.
        await Stock.ReserveStockAsync(shipped, [Line(_kettle, 3), Line(_toaster, 1), Line(null, 5, "Gift wrap")], _merchant);
        Assert.Equal((7m, 3m), await LevelOf(_kettle));
        Assert.Equal((1m, 1m), await LevelOf(_toaster));

        // Committing removes the reserved quantity without giving it back: kettle stays at 7
        // available and reserved drops from 3 to 0.
        await Stock.CommitStockAsync(shipped, [Line(_kettle, 3), Line(_toaster, 1)], _merchant);
        Assert.Equal((7m, 0m), await LevelOf(_kettle));
        Assert.Equal((1m, 0m), await LevelOf(_toaster));

        var cancelled = DbObjectId.NewId();
        await Stock.ReserveStockAsync(cancelled, [Line(_kettle, 2)], _merchant);
        // Release undoes a reservation: 7 drops to 5 on reserve, then returns to 7.
        await Stock.ReleaseStockAsync(cancelled, [Line(_kettle, 2)], _merchant);
        Assert.Equal((7m, 0m), await LevelOf(_kettle));
    }

    [Fact]
    public async Task AddCreatesOrTopsUpARecordAndAdjustChangesIt()
    {
        var lamp = DbObjectId.NewId();
        var shelf = DbObjectId.NewId();

        // The first add creates the record with 5 at the shelf location; the second tops it up to
        // 7 and keeps the location though none is given; adjusting by -3 leaves 4.
        await Stock.AddStockAsync(lamp, null, 5, _merchant, shelf, "first delivery");
        await Stock.AddStockAsync(lamp, null, 2, _merchant, shelf);
        await Stock.AdjustStockAsync(lamp, null, -3, _merchant, reason: "broken");

        var stock = (await Stock.GetStockLevelAsync(lamp, null, _merchant))!;
        Assert.Equal(4m, stock.AvailableQuantity);
        Assert.Equal(shelf, stock.LocationId);
        Assert.NotNull(stock.LastRestockDate);
        // Topping up does not create a second record for the same product.
        Assert.Single(await Stock.GetProductStockLevelsAsync(new ProductStockQuery { ProductId = lamp }));
        // Adjusting stock that has no record throws instead of creating one.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Stock.AdjustStockAsync(DbObjectId.NewId(), null, 1, _merchant));
    }

    [Fact]
    public async Task HistoryListsEveryOperationOnARecordNewestFirst()
    {
        var lamp = DbObjectId.NewId();
        var order = DbObjectId.NewId();
        // Each step logs one entry: the add as Restocked, the adjustment as ManualAdjustment, and
        // the reservation as SalesOrdered with the order id.
        await Stock.AddStockAsync(lamp, null, 5, _merchant);
        await Stock.AdjustStockAsync(lamp, null, -2, _merchant, StockOperationType.ManualAdjustment);
        await Stock.ReserveStockAsync(order, [Line(lamp, 1)], _merchant);
        var stockId = (await Stock.GetStockLevelAsync(lamp, null, _merchant))!.Id;

        var history = await Stock.GetStockHistoryAsync(stockId);

        // History is newest first, and the adjustment of -2 is logged with a volume of 2.
        Assert.Equal([StockOperationType.SalesOrdered, StockOperationType.ManualAdjustment, StockOperationType.Restocked], history.Select(h => h.OperationType));
        Assert.Equal([1m, 2m, 5m], history.Select(h => h.Volume));
        Assert.Equal(order, history[0].SalesOrderId);
        // With both numeric arguments set to 1, only the second-newest entry comes back.
        Assert.Equal([StockOperationType.ManualAdjustment], (await Stock.GetStockHistoryAsync(stockId, 1, 1)).Select(h => h.OperationType));
    }

    // ---------- orders ----------

    [Fact]
    public async Task CreatePlacesAPendingNumberedOrderAndReservesItsStock()
    {
        // The number's date part is today's UTC date in this format.
        var today = DateTime.UtcNow.ToString("yyyyMMdd");

        // The gift-wrap line has no product, so only the 3 kettles are reserved, leaving kettles
        // at (7, 3).
        var order = await Orders.CreateAsync(NewOrder(_alice, "alice@example.com", (_kettle, 3), (null, 1)), _merchant);
        var second = await Orders.CreateAsync(NewOrder(_bob, "bob@example.com", (_toaster, 2)), _merchant);

        Assert.False(order.Id.IsEmpty);
        // Numbers run 0001, 0002 within the day because the seed starts with no orders.
        Assert.Equal($"RTL-{today}-0001", order.OrderNumber);
        Assert.Equal($"RTL-{today}-0002", second.OrderNumber);
        var stored = (await Orders.GetByIdAsync(order.Id, _merchant))!;
        Assert.Equal(OrderStatus.Pending, stored.OrderStatus);
        // The customer's name is copied onto the order from the customer record.
        Assert.Equal("Alice Archer", stored.CustomerName);
        Assert.Equal(2, stored.Items.Count);
        Assert.All(stored.Items, i => Assert.False(i.Id.IsEmpty));
        Assert.Equal((7m, 3m), await LevelOf(_kettle));
        // The second order takes both toasters, leaving (0, 2).
        Assert.Equal((0m, 2m), await LevelOf(_toaster));
    }

    [Fact]
    public async Task CreateRefusesAnotherMerchantsCustomerAndUndoesAnOrderWhoseLaterItemIsShort()
    {
        // A customer of another merchant is refused with this exact message.
        var foreign = await Assert.ThrowsAsync<InvalidOperationException>(() => Orders.CreateAsync(NewOrder(_eve, "eve@example.com", (_kettle, 1)), _merchant));
        Assert.Equal("Customer does not belong to merchant", foreign.Message);
        // A customer id with no record is refused as well.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Orders.CreateAsync(NewOrder(DbObjectId.NewId(), "x@example.com", (_kettle, 1)), _merchant));

        // S1: the kettles are reserved first, then the toasters are short: the order goes and the kettles come back
        var shortOrder = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            Orders.CreateAsync(NewOrder(_alice, "alice@example.com", (_kettle, 4), (_toaster, 5)), _merchant));

        // The failure is reported as an InvalidOperationException whose message starts with this
        // prefix.
        Assert.StartsWith("Cannot create order: Insufficient stock", shortOrder.Message);
        // No order is left behind after the failure.
        Assert.Empty(await Orders.SearchOrdersAsync(new SalesOrderSearchParams(), _merchant));
        // The 4 kettles reserved before the toaster line failed are released, so both levels match
        // the seed.
        Assert.Equal((10m, 0m), await LevelOf(_kettle));
        Assert.Equal((2m, 0m), await LevelOf(_toaster));
    }

    [Fact]
    public async Task SearchGetAndByNumberFindTheMerchantsOrders()
    {
        // The email is mixed case so the email search below can show that matching ignores case.
        var alice = await Orders.CreateAsync(NewOrder(_alice, "Alice@Example.com", (_kettle, 1)), _merchant);
        var bob = await Orders.CreateAsync(NewOrder(_bob, "bob@example.com", (_kettle, 1)), _merchant);
        var bobAgain = await Orders.CreateAsync(NewOrder(_bob, "bob@example.com", (_toaster, 1)), _merchant);
        // Cancelling this order releases its toaster; it is still returned by searches that do not
        // filter on status.
        await Orders.UpdateStatusAsync(bobAgain.Id, _merchant, OrderStatus.Cancelled);

        // Maps results to order numbers for comparison, defaulting to the first merchant.
        async Task<string[]> Find(SalesOrderSearchParams p, DbObjectId? merchant = null) =>
            (await Orders.SearchOrdersAsync(p, merchant ?? _merchant)).Select(o => o.OrderNumber).ToArray();

        Assert.Equal(3, (await Find(new SalesOrderSearchParams())).Length);
        // Part of the first customer's surname in upper case matches, so name search is
        // case-insensitive and matches a fragment.
        Assert.Equal([alice.OrderNumber], await Find(new SalesOrderSearchParams { CustomerName = "ARCH" }));
        Assert.Equal([alice.OrderNumber], await Find(new SalesOrderSearchParams { CustomerContactEmail = "alice@example.COM" }));
        // All three orders share the billing phone set by NewOrder.
        Assert.Equal(3, (await Find(new SalesOrderSearchParams { CustomerContactPhoneNumber = "+44 20 7946 0000" })).Length);
        // Filters combine, so only the customer's cancelled order remains.
        Assert.Equal([bobAgain.OrderNumber], await Find(new SalesOrderSearchParams { CustomerId = _bob, Status = OrderStatus.Cancelled }));
        // Sorted here because no result order is asserted for this filter.
        Assert.Equal([bob.OrderNumber, bobAgain.OrderNumber], (await Find(new SalesOrderSearchParams { CustomerId = _bob })).Order());
        // An end date of yesterday excludes every order created during the test.
        Assert.Empty(await Find(new SalesOrderSearchParams { EndDate = DateTime.UtcNow.AddDays(-1) }));
        Assert.Equal(3, (await Find(new SalesOrderSearchParams { StartDate = DateTime.UtcNow.AddMinutes(-5), EndDate = DateTime.UtcNow.AddMinutes(5) })).Length);
        // Pages start at 1: sorting by customer name ascending with one per page puts the first
        // customer's single order on page 1.
        Assert.Equal([alice.OrderNumber], await Find(new SalesOrderSearchParams { SortBy = "CustomerName", SortOrder = "asc", Page = 1, PageSize = 1 }));
        // Page 2 holds the next name in ascending order.
        Assert.Equal("Bob Baker", (await Orders.SearchOrdersAsync(new SalesOrderSearchParams { SortBy = "CustomerName", SortOrder = "asc", Page = 2, PageSize = 1 }, _merchant)).Single().CustomerName);
        // The other merchant sees none of these orders.
        Assert.Empty(await Find(new SalesOrderSearchParams(), _otherMerchant));

        Assert.Equal(alice.Id, (await Orders.GetByOrderNumberAsync(alice.OrderNumber, _merchant))!.Id);
        // Lookups by number and by id are scoped to the merchant and return null for another one.
        Assert.Null(await Orders.GetByOrderNumberAsync(alice.OrderNumber, _otherMerchant));
        Assert.Equal(alice.OrderNumber, (await Orders.GetByIdAsync(alice.Id, _merchant))!.OrderNumber);
        Assert.Null(await Orders.GetByIdAsync(alice.Id, _otherMerchant));
    }

    [Fact]
    public async Task UpdateSetsTheGivenFieldsOnly()
    {
        var order = await Orders.CreateAsync(NewOrder(_alice, "alice@example.com", (_kettle, 2)), _merchant);

        // Only the fields set on the update are written.
        var updated = await Orders.UpdateAsync(order.Id, new UpdateSalesOrderDto
        {
            PaymentStatus = PaymentStatus.Paid, FulfillmentStatus = ShippingFulfillmentStatus.PartiallyFulfilled, ShippingTrackingNumber = "TRK-1"
        }, _merchant);
        // Fields left unset are not cleared, so the payment, fulfilment and tracking values from
        // the first update survive this second one.
        await Orders.UpdateAsync(order.Id, new UpdateSalesOrderDto { ShippingNotes = "leave at door" }, _merchant);

        var stored = (await Orders.GetByIdAsync(order.Id, _merchant))!;
        Assert.Equal("TRK-1", updated!.ShippingTrackingNumber);
        Assert.Equal((PaymentStatus.Paid, ShippingFulfillmentStatus.PartiallyFulfilled, "TRK-1", "leave at door"),
            (stored.PaymentStatus, stored.FulfillmentStatus, stored.ShippingTrackingNumber, stored.ShippingNotes));
        // No status was given in either update, so the order stays Pending.
        Assert.Equal(OrderStatus.Pending, stored.OrderStatus);
        // Updating another merchant's order returns null.
        Assert.Null(await Orders.UpdateAsync(order.Id, new UpdateSalesOrderDto { ShippingNotes = "x" }, _otherMerchant));

        // a status set through the general update releases the reservation as UpdateStatusAsync does
        await Orders.UpdateAsync(order.Id, new UpdateSalesOrderDto { OrderStatus = OrderStatus.Cancelled, ShippingNotes = "cancelled" }, _merchant);
        var cancelled = (await Orders.GetByIdAsync(order.Id, _merchant))!;
        Assert.Equal((OrderStatus.Cancelled, "cancelled"), (cancelled.OrderStatus, cancelled.ShippingNotes));
        // The 2 kettles reserved by this order are back, so kettles match the seed at (10, 0).
        Assert.Equal((10m, 0m), await LevelOf(_kettle));
    }

    [Fact]
    public async Task StatusChangesCommitOnShippedReleaseOnCancelledAndNeverUndoEachOther()
    {
        var shipped = await Orders.CreateAsync(NewOrder(_alice, "alice@example.com", (_kettle, 3)), _merchant);
        var cancelled = await Orders.CreateAsync(NewOrder(_bob, "bob@example.com", (_kettle, 2)), _merchant);
        // Two orders reserve 3 + 2 kettles: available 10 - 5 = 5, reserved 5.
        Assert.Equal((5m, 5m), await LevelOf(_kettle));

        // Shipping commits the order's 3 reserved kettles, so reserved drops from 5 to 2 and
        // available stays 5.
        var result = await Orders.UpdateStatusAsync(shipped.Id, _merchant, OrderStatus.Shipped);
        Assert.Equal(OrderStatus.Shipped, result!.OrderStatus);
        Assert.Single(result.Items);
        Assert.Equal((5m, 2m), await LevelOf(_kettle));
        // Cancelling the other order releases its 2: available 5 + 2 = 7, reserved 0.
        await Orders.UpdateStatusAsync(cancelled.Id, _merchant, OrderStatus.Cancelled);
        Assert.Equal((7m, 0m), await LevelOf(_kettle));

        // S2: a shipped order cancelled later releases nothing; a cancelled order shipped later commits nothing
        await Orders.UpdateStatusAsync(shipped.Id, _merchant, OrderStatus.Cancelled);
        // The stock was already released, so nothing is committed.
        await Orders.UpdateStatusAsync(cancelled.Id, _merchant, OrderStatus.Shipped);
        Assert.Equal((7m, 0m), await LevelOf(_kettle));
        // The status itself does change even though no stock moves.
        Assert.Equal(OrderStatus.Cancelled, (await Orders.GetByIdAsync(shipped.Id, _merchant))!.OrderStatus);
    }

    [Fact]
    public async Task DeleteRemovesAnOrderButRefusesAShippedOne()
    {
        // Two orders of one kettle each leave (8, 2); shipping the second commits its kettle,
        // leaving (8, 1).
        var pending = await Orders.CreateAsync(NewOrder(_alice, "alice@example.com", (_kettle, 1)), _merchant);
        var shipped = await Orders.CreateAsync(NewOrder(_alice, "alice@example.com", (_kettle, 1)), _merchant);
        await Orders.UpdateStatusAsync(shipped.Id, _merchant, OrderStatus.Shipped);

        // Another merchant's delete reports false and leaves the order.
        Assert.False(await Orders.DeleteAsync(pending.Id, _otherMerchant));
        Assert.True(await Orders.DeleteAsync(pending.Id, _merchant));
        Assert.Null(await Orders.GetByIdAsync(pending.Id, _merchant));
        Assert.Equal((9m, 0m), await LevelOf(_kettle)); // the pending order's reservation is released, the shipped one's was committed
        // Deleting an order that is already gone reports false.
        Assert.False(await Orders.DeleteAsync(pending.Id, _merchant));
        // A shipped order cannot be deleted: the call throws and the order stays.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Orders.DeleteAsync(shipped.Id, _merchant));
        Assert.NotNull(await Orders.GetByIdAsync(shipped.Id, _merchant));
    }

    // ---------- rules ----------

    [Fact]
    public async Task StockIsNeverReservedBeyondWhatIsAvailable()
    {
        // Asking for 3 toasters when 2 are available throws and reserves nothing.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Stock.ReserveStockAsync(DbObjectId.NewId(), [Line(_toaster, 3)], _merchant));
        Assert.Equal((2m, 0m), await LevelOf(_toaster));
        // The variant record is checked on its own: 4 exceeds its 3 even though the base kettle
        // record holds 10.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Stock.ReserveStockAsync(DbObjectId.NewId(), [new SalesOrderItem { ProductId = _kettle, ProductVariantId = _red, Quantity = 4 }], _merchant));
        Assert.Equal((3m, 0m), await LevelOf(_kettle, _red));
        // A line naming a product with no stock record throws, unlike a line with no product at
        // all.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Stock.ReserveStockAsync(DbObjectId.NewId(), [Line(DbObjectId.NewId(), 1)], _merchant));

        // Reserving all 2 toasters leaves none available for the order below.
        await Stock.ReserveStockAsync(DbObjectId.NewId(), [Line(_toaster, 2)], _merchant);
        Assert.Equal((0m, 2m), await LevelOf(_toaster));
        // Order creation fails on the same shortage and leaves the levels as they were.
        await Assert.ThrowsAsync<InvalidOperationException>(() => Orders.CreateAsync(NewOrder(_alice, "alice@example.com", (_toaster, 1)), _merchant));
        Assert.Equal((0m, 2m), await LevelOf(_toaster));
    }

    [Fact]
    public async Task RepeatedOrOtherStatusChangesMoveNoStock()
    {
        // The two orders reserve 3 + 2 kettles, leaving (5, 5).
        var cancelled = await Orders.CreateAsync(NewOrder(_alice, "alice@example.com", (_kettle, 3)), _merchant);
        var shipped = await Orders.CreateAsync(NewOrder(_bob, "bob@example.com", (_kettle, 2)), _merchant);

        // Moving to Processing moves no stock.
        await Orders.UpdateStatusAsync(cancelled.Id, _merchant, OrderStatus.Processing);
        Assert.Equal((5m, 5m), await LevelOf(_kettle));
        // Cancelling twice releases the 3 kettles only once, giving (8, 2).
        await Orders.UpdateStatusAsync(cancelled.Id, _merchant, OrderStatus.Cancelled);
        await Orders.UpdateStatusAsync(cancelled.Id, _merchant, OrderStatus.Cancelled);
        Assert.Equal((8m, 2m), await LevelOf(_kettle));

        // Repeated Shipped and then Delivered commit the 2 kettles only once, giving (8, 0).
        await Orders.UpdateStatusAsync(shipped.Id, _merchant, OrderStatus.Shipped);
        await Orders.UpdateStatusAsync(shipped.Id, _merchant, OrderStatus.Shipped);
        await Orders.UpdateStatusAsync(shipped.Id, _merchant, OrderStatus.Delivered);
        Assert.Equal((8m, 0m), await LevelOf(_kettle));

        // A status change for another merchant's order, or for an unknown id, returns null.
        Assert.Null(await Orders.UpdateStatusAsync(cancelled.Id, _otherMerchant, OrderStatus.Shipped));
        Assert.Null(await Orders.UpdateStatusAsync(DbObjectId.NewId(), _merchant, OrderStatus.Shipped));
        // Neither refused change altered the stored status.
        Assert.Equal(OrderStatus.Cancelled, (await Orders.GetByIdAsync(cancelled.Id, _merchant))!.OrderStatus);
    }
}
