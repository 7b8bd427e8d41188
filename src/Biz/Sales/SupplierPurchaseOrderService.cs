/*
 * Manages a merchant's suppliers and purchase orders through async methods that each build a
 * response object in memory and return it, keeping nothing between calls. Create methods copy
 * request fields into a new response with a fresh id and zeroed counters. Update, status and
 * receive methods first call the matching get method, overwrite only what the request supplies,
 * and stamp ModifiedOnUtc. Because each get builds a new object, every update or receive starts
 * from the same initial values rather than from earlier changes.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common;
using TorroZo.Common.Biz.Sales;

namespace TorroZo.Services.Biz.Sales;

public class SupplierPurchaseOrderService
{
    /// <summary>
    /// Injected through the constructor; each public method writes one information entry naming the
    /// record it acts on before building its result.
    /// </summary>
    private readonly ILogger<SupplierPurchaseOrderService> _logger;

    public SupplierPurchaseOrderService(ILogger<SupplierPurchaseOrderService> logger)
    {
        _logger = logger;
    }

    #region Supplier Methods

    /// <summary>
    /// The new supplier gets a freshly generated id, zero purchase order count and value, and the
    /// current UTC time as its creation time; Status and PaymentTerms are copied as given.
    /// </summary>
    public async Task<SupplierResponse> CreateSupplierAsync(CreateSupplierRequest request, DbObjectId merchantId)
    {
        _logger.LogInformation("Creating supplier {SupplierName}", request.Name);

        var supplier = new SupplierResponse
        {
            Id = DbObjectId.NewId(),
            Name = request.Name,
            Code = request.Code,
            Description = request.Description,
            Email = request.Email,
            Phone = request.Phone,
            Website = request.Website,
            Address = request.Address,
            ContactPerson = request.ContactPerson,
            Status = request.Status,
            PaymentTerms = request.PaymentTerms,
            TaxId = request.TaxId,
            TotalPurchaseOrders = 0,
            TotalPurchaseValue = 0,
            CreatedOnUtc = DateTime.UtcNow
        };

        // Lets the async method finish without any other await, so the result is ready as soon as
        // the call returns.
        await Task.CompletedTask;
        return supplier;
    }

    /// <summary>
    /// Only Id depends on the argument, parsed by the DbObjectId constructor; every other field
    /// comes from literals here, so any id yields the same values, with a creation time twelve
    /// months before the call.
    /// </summary>
    public async Task<SupplierResponse> GetSupplierByIdAsync(string id, DbObjectId merchantId)
    {
        _logger.LogInformation("Getting supplier {SupplierId}", id);

        var supplier = new SupplierResponse
        {
            Id = new DbObjectId(id),
            Name = "Tech Supplies Inc.",
            Code = "SUP-001",
            Description = "Electronics and computer equipment supplier",
            Email = "orders@techsupplies.com",
            Phone = "+1-555-0200",
            Website = "https://techsupplies.com",
            Address = new AddressInfo
            {
                Street1 = "456 Industrial Park",
                City = "San Francisco",
                StateProvince = "CA",
                PostalCode = "94103",
                Country = "USA"
            },
            ContactPerson = "Jane Supplier",
            Status = SupplierStatus.Active,
            PaymentTerms = PaymentTerms.Net30,
            TaxId = "12-3456789",
            TotalPurchaseOrders = 45,
            TotalPurchaseValue = 850000,
            CreatedOnUtc = DateTime.UtcNow.AddMonths(-12)
        };

        await Task.CompletedTask;
        return supplier;
    }

    public async Task<SupplierResponse> UpdateSupplierAsync(string id, UpdateSupplierRequest request, DbObjectId merchantId)
    {
        _logger.LogInformation("Updating supplier {SupplierId}", id);

        // Changes apply to the fresh copy GetSupplierByIdAsync builds, so they are not kept for
        // later calls.
        var supplier = await GetSupplierByIdAsync(id, merchantId);
        if (supplier != null)
        {
            // Name uses IsNullOrEmpty, so an empty string leaves it unchanged, while the other
            // string and object fields check only for null, so an empty string does clear them;
            // Status and PaymentTerms change only when the request has a value, and ModifiedOnUtc
            // is stamped even when nothing changed.
            if (!string.IsNullOrEmpty(request.Name)) supplier.Name = request.Name;
            if (request.Description != null) supplier.Description = request.Description;
            if (request.Email != null) supplier.Email = request.Email;
            if (request.Phone != null) supplier.Phone = request.Phone;
            if (request.Website != null) supplier.Website = request.Website;
            if (request.Address != null) supplier.Address = request.Address;
            if (request.ContactPerson != null) supplier.ContactPerson = request.ContactPerson;
            if (request.Status.HasValue) supplier.Status = request.Status.Value;
            if (request.PaymentTerms.HasValue) supplier.PaymentTerms = request.PaymentTerms.Value;
            if (request.TaxId != null) supplier.TaxId = request.TaxId;
            supplier.ModifiedOnUtc = DateTime.UtcNow;
        }

        await Task.CompletedTask;
        return supplier;
    }

    /// <summary>
    /// Returns two suppliers with new ids on each call; TotalCount is the length of that list.
    /// </summary>
    public async Task<(List<SupplierResponse> Items, int TotalCount)> ListSuppliersAsync(
        ListSuppliersRequest request, DbObjectId merchantId)
    {
        _logger.LogInformation("Listing suppliers");

        var items = new List<SupplierResponse>
        {
            new SupplierResponse
            {
                Id = DbObjectId.NewId(),
                Name = "Tech Supplies Inc.",
                Code = "SUP-001",
                Email = "orders@techsupplies.com",
                Phone = "+1-555-0200",
                Status = SupplierStatus.Active,
                PaymentTerms = PaymentTerms.Net30,
                TotalPurchaseOrders = 45,
                TotalPurchaseValue = 850000,
                CreatedOnUtc = DateTime.UtcNow.AddMonths(-12)
            },
            new SupplierResponse
            {
                Id = DbObjectId.NewId(),
                Name = "Office Supplies Co.",
                Code = "SUP-002",
                Email = "sales@officesupplies.com",
                Phone = "+1-555-0300",
                Status = SupplierStatus.Active,
                PaymentTerms = PaymentTerms.Net60,
                TotalPurchaseOrders = 32,
                TotalPurchaseValue = 520000,
                CreatedOnUtc = DateTime.UtcNow.AddMonths(-8)
            }
        };

        await Task.CompletedTask;
        return (items, items.Count);
    }

    #endregion

    #region Purchase Order Methods

    /// <summary>
    /// Builds a Draft order with one response line per requested item and totals computed from
    /// those items.
    /// </summary>
    public async Task<PurchaseOrderResponse> CreatePurchaseOrderAsync(
        CreatePurchaseOrderRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        _logger.LogInformation("Creating purchase order for supplier {SupplierId}", request.SupplierId);

        // Each item adds UnitCost times Quantity minus its Discount, with a missing discount
        // counted as zero; the discount is taken once per line, not per unit. Example: UnitCost
        // 10, Quantity 3, Discount 5 gives 25.
        var subtotal = request.Items.Sum(x => (x.UnitCost * x.Quantity) - (x.Discount ?? 0));
        // Tax is charged on the discounted subtotal; a subtotal of 25000 gives tax 2500 and total
        // 27500, because ShippingCost is set to zero and is not added.
        var tax = subtotal * 0.10m; // 10% tax
        var total = subtotal + tax;

        // OrderNumber is PO-, the UTC date as yyyyMMdd, a dash, and the tick count modulo 10000, a
        // number from 0 to 9999 with no zero padding. WarehouseId and each line's VariantId become
        // null when the request string is null or empty, and the name beside each follows the same
        // test. Each LineTotal uses the subtotal formula, so Subtotal equals the sum of the line
        // totals, and QuantityRemaining starts equal to QuantityOrdered.
        var purchaseOrder = new PurchaseOrderResponse
        {
            Id = DbObjectId.NewId(),
            OrderNumber = $"PO-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            SupplierId = new DbObjectId(request.SupplierId),
            SupplierName = "Tech Supplies Inc.",
            WarehouseId = string.IsNullOrEmpty(request.WarehouseId) ? null : new DbObjectId(request.WarehouseId),
            WarehouseName = string.IsNullOrEmpty(request.WarehouseId) ? null : "Main Warehouse",
            Status = PurchaseOrderStatus.Draft,
            OrderDate = DateTime.UtcNow,
            ExpectedDeliveryDate = request.ExpectedDeliveryDate,
            Items = request.Items.Select(item => new PurchaseOrderLineResponse
            {
                ProductId = new DbObjectId(item.ProductId),
                ProductName = "Sample Product",
                Sku = $"SKU-{DateTime.UtcNow.Ticks % 10000}",
                VariantId = string.IsNullOrEmpty(item.VariantId) ? null : new DbObjectId(item.VariantId),
                VariantName = string.IsNullOrEmpty(item.VariantId) ? null : "Variant Name",
                QuantityOrdered = item.Quantity,
                QuantityReceived = 0,
                QuantityRemaining = item.Quantity,
                UnitCost = item.UnitCost,
                Discount = item.Discount ?? 0,
                LineTotal = (item.UnitCost * item.Quantity) - (item.Discount ?? 0)
            }).ToList(),
            Subtotal = subtotal,
            Tax = tax,
            ShippingCost = 0,
            Total = total,
            Notes = request.Notes,
            ReferenceNumber = request.ReferenceNumber,
            CreatedBy = userId,
            CreatedByName = "John Doe",
            CreatedOnUtc = DateTime.UtcNow
        };

        await Task.CompletedTask;
        return purchaseOrder;
    }

    /// <summary>
    /// Returns an Approved order with one line of 50 units at 500. Its subtotal of 25000, tax of
    /// 2500 at the same 10 percent rate and shipping of 500 add up to the Total of 28000. Only Id
    /// comes from the argument; the supplier, warehouse, product and creator ids are new on each
    /// call.
    /// </summary>
    public async Task<PurchaseOrderResponse> GetPurchaseOrderByIdAsync(string id, DbObjectId merchantId)
    {
        _logger.LogInformation("Getting purchase order {PurchaseOrderId}", id);

        var purchaseOrder = new PurchaseOrderResponse
        {
            Id = new DbObjectId(id),
            OrderNumber = $"PO-{DateTime.UtcNow:yyyyMMdd}-1234",
            SupplierId = DbObjectId.NewId(),
            SupplierName = "Tech Supplies Inc.",
            WarehouseId = DbObjectId.NewId(),
            WarehouseName = "Main Warehouse",
            Status = PurchaseOrderStatus.Approved,
            OrderDate = DateTime.UtcNow.AddDays(-5),
            ExpectedDeliveryDate = DateTime.UtcNow.AddDays(10),
            Items = new List<PurchaseOrderLineResponse>
            {
                new PurchaseOrderLineResponse
                {
                    ProductId = DbObjectId.NewId(),
                    ProductName = "Laptop",
                    Sku = "LAPTOP-001",
                    QuantityOrdered = 50,
                    QuantityReceived = 0,
                    QuantityRemaining = 50,
                    UnitCost = 500,
                    Discount = 0,
                    LineTotal = 25000
                }
            },
            Subtotal = 25000,
            Tax = 2500,
            ShippingCost = 500,
            Total = 28000,
            CreatedBy = DbObjectId.NewId(),
            CreatedByName = "John Doe",
            CreatedOnUtc = DateTime.UtcNow.AddDays(-5)
        };

        await Task.CompletedTask;
        return purchaseOrder;
    }

    /// <summary>
    /// Sets whatever status the request gives, without checking the current one, and replaces Notes
    /// only when the request's notes are non-empty.
    /// </summary>
    public async Task<PurchaseOrderResponse> UpdatePurchaseOrderStatusAsync(
        string id, UpdatePurchaseOrderStatusRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        _logger.LogInformation("Updating purchase order {PurchaseOrderId} status to {Status}", id, request.Status);

        var purchaseOrder = await GetPurchaseOrderByIdAsync(id, merchantId);
        if (purchaseOrder != null)
        {
            purchaseOrder.Status = request.Status;
            if (!string.IsNullOrEmpty(request.Notes)) purchaseOrder.Notes = request.Notes;
            purchaseOrder.ModifiedOnUtc = DateTime.UtcNow;
        }

        await Task.CompletedTask;
        return purchaseOrder;
    }

    public async Task<PurchaseOrderResponse> ReceivePurchaseOrderAsync(
        string id, ReceivePurchaseOrderRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        _logger.LogInformation("Receiving purchase order {PurchaseOrderId}", id);

        var purchaseOrder = await GetPurchaseOrderByIdAsync(id, merchantId);
        if (purchaseOrder != null)
        {
            // Update received quantities for each line
            foreach (var receivedItem in request.Items)
            {
                // A received item matches the first line with the same ProductId string. When the
                // item's VariantId is null or empty, any variant of that product matches;
                // otherwise the line's VariantId must match too. Items with no matching line are
                // skipped without error.
                var line = purchaseOrder.Items.FirstOrDefault(x =>
                    x.ProductId.ToString() == receivedItem.ProductId &&
                    (string.IsNullOrEmpty(receivedItem.VariantId) || x.VariantId?.ToString() == receivedItem.VariantId));

                if (line != null)
                {
                    // Received quantities add to what the line already shows, and remaining is
                    // recomputed from the ordered amount. Example: ordered 50 and received 20
                    // leaves 30; a further 40 in the same request makes received 60 and remaining
                    // -10.
                    line.QuantityReceived += receivedItem.QuantityReceived;
                    line.QuantityRemaining = line.QuantityOrdered - line.QuantityReceived;
                }
            }

            // Update status
            var allReceived = purchaseOrder.Items.All(x => x.QuantityRemaining == 0);
            var partialReceived = purchaseOrder.Items.Any(x => x.QuantityReceived > 0 && x.QuantityRemaining > 0);

            // If every line has exactly zero remaining, the order is Received. Otherwise, if any
            // line has some received and some still remaining, it is PartiallyReceived. If neither
            // holds, for instance when nothing was received or a line went negative, the status
            // stays as fetched.
            if (allReceived)
            {
                purchaseOrder.Status = PurchaseOrderStatus.Received;
                // ActualDeliveryDate is set only when the order becomes fully received.
                purchaseOrder.ActualDeliveryDate = DateTime.UtcNow;
            }
            else if (partialReceived)
            {
                purchaseOrder.Status = PurchaseOrderStatus.PartiallyReceived;
            }

            purchaseOrder.ModifiedOnUtc = DateTime.UtcNow;
        }

        await Task.CompletedTask;
        return purchaseOrder;
    }

    /// <summary>
    /// Returns one Approved order whose Total of 28000 matches GetPurchaseOrderByIdAsync, but no
    /// lines or subtotals are filled in; TotalCount is the list's length.
    /// </summary>
    public async Task<(List<PurchaseOrderResponse> Items, int TotalCount)> ListPurchaseOrdersAsync(
        ListPurchaseOrdersRequest request, DbObjectId merchantId)
    {
        _logger.LogInformation("Listing purchase orders");

        var items = new List<PurchaseOrderResponse>
        {
            new PurchaseOrderResponse
            {
                Id = DbObjectId.NewId(),
                OrderNumber = "PO-20251008-1001",
                SupplierId = DbObjectId.NewId(),
                SupplierName = "Tech Supplies Inc.",
                Status = PurchaseOrderStatus.Approved,
                OrderDate = DateTime.UtcNow.AddDays(-5),
                ExpectedDeliveryDate = DateTime.UtcNow.AddDays(10),
                Total = 28000,
                CreatedBy = DbObjectId.NewId(),
                CreatedByName = "John Doe",
                CreatedOnUtc = DateTime.UtcNow.AddDays(-5)
            }
        };

        await Task.CompletedTask;
        return (items, items.Count);
    }

    #endregion
}
