/*
 * Builds in-memory shipment records for orders: creating a fulfillment from chosen order lines,
 * looking one up, listing a page, moving its status, attaching tracking details and producing a
 * pick list. Each method logs the call and returns a freshly built FulfillmentResponse or
 * PickListResponse from request values, the given ids and sample data, sharing no state beyond the
 * logger, so no call sees another's changes. Order numbers everywhere take the form ORD- plus the
 * UTC date as yyyyMMdd and the tick count modulo 10000.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Biz.Sales;

namespace TorroZo.Services.Biz.Sales;

public class OrderFulfillmentService
{
    private readonly ILogger<OrderFulfillmentService> _logger;

    public OrderFulfillmentService(ILogger<OrderFulfillmentService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Create a new fulfillment/shipment for order items
    /// </summary>
    public async Task<FulfillmentResponse> CreateFulfillmentAsync(
        CreateFulfillmentRequest request,
        DbObjectId merchantId,
        DbObjectId userId)
    {
        _logger.LogInformation("Creating fulfillment for order {OrderId}", request.OrderId);
        
        // Each requested line becomes a response line that reports two units still outstanding: a
        // QuantityToFulfill of 3 gives 5 ordered, 3 fulfilled and 2 remaining. Select throws
        // ArgumentNullException if request.Items is null, and an empty Items list gives a
        // fulfillment with no lines. WarehouseName is Main Warehouse even when WarehouseId is
        // empty and the id is null.
        var fulfillment = new FulfillmentResponse
        {
            Id = DbObjectId.NewId(),
            OrderId = new DbObjectId(request.OrderId),
            OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            Status = FulfillmentStatus.Created,
            Items = request.Items.Select(item => new FulfillmentLineResponse
            {
                LineItemId = new DbObjectId(item.OrderLineItemId),
                ProductId = DbObjectId.NewId(),
                ProductName = "Sample Product",
                Sku = "SKU-" + (DateTime.UtcNow.Ticks % 10000),
                QuantityOrdered = item.QuantityToFulfill + 2,
                QuantityFulfilled = item.QuantityToFulfill,
                QuantityRemaining = 2,
                LocationId = item.LocationId
            }).ToList(),
            WarehouseId = string.IsNullOrEmpty(request.WarehouseId) ? null : new DbObjectId(request.WarehouseId),
            WarehouseName = "Main Warehouse",
            CreatedOnUtc = DateTime.UtcNow,
            Notes = request.Notes
        };

        await Task.CompletedTask;
        return fulfillment;
    }

    /// <summary>
    /// Get fulfillment by ID
    /// </summary>
    public async Task<FulfillmentResponse> GetFulfillmentByIdAsync(DbObjectId fulfillmentId, DbObjectId merchantId)
    {
        _logger.LogInformation("Retrieving fulfillment {FulfillmentId}", fulfillmentId);
        
        // Only Id comes from the caller; the record is in Picking status, created two hours ago,
        // with no lines.
        var fulfillment = new FulfillmentResponse
        {
            Id = fulfillmentId,
            OrderId = DbObjectId.NewId(),
            OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            Status = FulfillmentStatus.Picking,
            Items = new List<FulfillmentLineResponse>(),
            CreatedOnUtc = DateTime.UtcNow.AddHours(-2),
            WarehouseName = "Main Warehouse"
        };

        await Task.CompletedTask;
        return fulfillment;
    }

    /// <summary>
    /// List fulfillments with pagination and filtering
    /// </summary>
    public async Task<(List<FulfillmentResponse> Items, int TotalCount)> ListFulfillmentsAsync(
        ListFulfillmentsRequest request,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Listing fulfillments - Page: {Page}, PageSize: {PageSize}", request.Page, request.PageSize);
        
        // Builds exactly PageSize entries and reports a total of 100 whatever Page holds;
        // Enumerable.Range throws ArgumentOutOfRangeException for a negative PageSize, and zero
        // gives an empty list. Entry i gets status value (i % 10) * 10, a creation time i days
        // back and warehouse number i % 3 + 1: i = 1 gives 10, one day back, Warehouse 2; i = 10
        // gives 0, ten days back, Warehouse 2.
        var fulfillments = Enumerable.Range(1, request.PageSize)
            .Select(i => new FulfillmentResponse
            {
                Id = DbObjectId.NewId(),
                OrderId = DbObjectId.NewId(),
                OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
                Status = (FulfillmentStatus)((i % 10) * 10),
                Items = new List<FulfillmentLineResponse>(),
                CreatedOnUtc = DateTime.UtcNow.AddDays(-i),
                WarehouseName = $"Warehouse {i % 3 + 1}"
            })
            .ToList();

        await Task.CompletedTask;
        return (fulfillments, 100);
    }

    /// <summary>
    /// Update fulfillment status
    /// </summary>
    public async Task<FulfillmentResponse> UpdateFulfillmentStatusAsync(
        DbObjectId fulfillmentId,
        UpdateFulfillmentStatusRequest request,
        DbObjectId merchantId,
        DbObjectId userId)
    {
        _logger.LogInformation("Updating fulfillment {FulfillmentId} status to {Status}", fulfillmentId, request.Status);
        
        // Each stage timestamp is filled when the requested status compares at or above that
        // stage's enum value, staggered back from now: picked two hours ago, packed one hour ago,
        // shipped now; for a stage not yet reached the timestamp stays null.
        var fulfillment = new FulfillmentResponse
        {
            Id = fulfillmentId,
            OrderId = DbObjectId.NewId(),
            OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            Status = request.Status,
            Items = new List<FulfillmentLineResponse>(),
            CreatedOnUtc = DateTime.UtcNow.AddHours(-3),
            PickedOnUtc = request.Status >= FulfillmentStatus.Picked ? DateTime.UtcNow.AddHours(-2) : null,
            PackedOnUtc = request.Status >= FulfillmentStatus.Packed ? DateTime.UtcNow.AddHours(-1) : null,
            ShippedOnUtc = request.Status >= FulfillmentStatus.Shipped ? DateTime.UtcNow : null,
            Notes = request.Notes
        };

        await Task.CompletedTask;
        return fulfillment;
    }

    /// <summary>
    /// Add tracking information to fulfillment
    /// </summary>
    public async Task<FulfillmentResponse> AddTrackingInfoAsync(
        DbObjectId fulfillmentId,
        AddTrackingInfoRequest request,
        DbObjectId merchantId,
        DbObjectId userId)
    {
        _logger.LogInformation("Adding tracking {TrackingNumber} to fulfillment {FulfillmentId}", 
            request.TrackingNumber, fulfillmentId);
        
        // Attaching tracking always yields a Shipped record with ShippedOnUtc set to now, carrying
        // the request's tracking number and carrier as given.
        var fulfillment = new FulfillmentResponse
        {
            Id = fulfillmentId,
            OrderId = DbObjectId.NewId(),
            OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            Status = FulfillmentStatus.Shipped,
            Items = new List<FulfillmentLineResponse>(),
            CreatedOnUtc = DateTime.UtcNow.AddHours(-5),
            ShippedOnUtc = DateTime.UtcNow,
            TrackingNumber = request.TrackingNumber,
            Carrier = request.Carrier
        };

        await Task.CompletedTask;
        return fulfillment;
    }

    /// <summary>
    /// Generate pick list for fulfillment
    /// </summary>
    public async Task<PickListResponse> GeneratePickListAsync(DbObjectId fulfillmentId, DbObjectId merchantId)
    {
        _logger.LogInformation("Generating pick list for fulfillment {FulfillmentId}", fulfillmentId);
        
        var pickList = new PickListResponse
        {
            FulfillmentId = fulfillmentId,
            OrderNumber = $"ORD-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            CreatedOnUtc = DateTime.UtcNow,
            WarehouseName = "Main Warehouse",
            Items = Enumerable.Range(1, 5)
                .Select(i => new PickListItem
                {
                    ProductId = DbObjectId.NewId(),
                    ProductName = $"Product {i}",
                    Sku = $"SKU-{DateTime.UtcNow.Ticks % 10000}",
                    Quantity = i,
                    LocationBin = $"A-{i}-{i * 2}",
                    Barcode = $"BAR{DateTime.UtcNow.Ticks % 10000}",
                    IsPicked = false
                })
                .ToList(),
            TotalItems = 5
        };

        await Task.CompletedTask;
        return pickList;
    }
}
