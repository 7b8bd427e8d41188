/*
 * Builds in-memory stock records for a merchant's inventory work: adjustments, transfers between
 * locations, reorder alerts, valuation and movement reports. Each method logs its call, fills a
 * response object from request fields plus fixed sample values and fresh DbObjectId identifiers,
 * and returns without reading or writing any store, so no call ever sees another's results. The
 * one chain between methods is UpdateStockTransferStatusAsync, which starts from the record
 * GetStockTransferByIdAsync builds and then applies the new status. The logger given to the
 * constructor is the only state the methods share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Biz.Sales;

namespace TorroZo.Services.Biz.Sales;

public class AdvancedInventoryService
{
    private readonly ILogger<AdvancedInventoryService> _logger;

    public AdvancedInventoryService(ILogger<AdvancedInventoryService> logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Create a stock adjustment
    /// </summary>
    public async Task<StockAdjustmentResponse> CreateStockAdjustmentAsync(
        CreateStockAdjustmentRequest request,
        DbObjectId merchantId,
        DbObjectId userId)
    {
        _logger.LogInformation("Creating stock adjustment for product {ProductId}", request.ProductId);
        
        // The adjustment starts from a fixed quantity of 100, so QuantityAfter is 100 plus the
        // requested change: a change of -5 gives 95, a change of 20 gives 120. The Sku suffix is
        // the current tick count modulo 10000, a number from 0 to 9999 with no zero padding.
        // Variant and location ids and names are filled only when the matching request string is
        // neither null nor empty; otherwise both stay null.
        var adjustment = new StockAdjustmentResponse
        {
            Id = DbObjectId.NewId(),
            ProductId = new DbObjectId(request.ProductId),
            ProductName = "Sample Product",
            Sku = "SKU-" + (DateTime.UtcNow.Ticks % 10000),
            VariantId = string.IsNullOrEmpty(request.VariantId) ? null : new DbObjectId(request.VariantId),
            VariantName = string.IsNullOrEmpty(request.VariantId) ? null : "Size: L, Color: Blue",
            LocationId = string.IsNullOrEmpty(request.LocationId) ? null : new DbObjectId(request.LocationId),
            LocationName = string.IsNullOrEmpty(request.LocationId) ? null : "Main Warehouse",
            QuantityBefore = 100,
            QuantityChange = request.QuantityChange,
            QuantityAfter = 100 + request.QuantityChange,
            Reason = request.Reason,
            ReasonNote = request.ReasonNote,
            ReferenceNumber = request.ReferenceNumber,
            AdjustedBy = userId,
            AdjustedByName = "John Doe",
            AdjustedOnUtc = DateTime.UtcNow
        };

        // Awaiting an already completed task returns at once, so the method runs to the end
        // synchronously.
        await Task.CompletedTask;
        return adjustment;
    }

    /// <summary>
    /// List stock adjustments with pagination and filtering
    /// </summary>
    public async Task<(List<StockAdjustmentResponse> Items, int TotalCount)> ListStockAdjustmentsAsync(
        ListStockAdjustmentsRequest request,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Listing stock adjustments");
        
        // One sample adjustment dated a day back, whose figures follow the same 100-based rule:
        // 100 before, a change of -5, 95 after.
        var items = new List<StockAdjustmentResponse>
        {
            new()
            {
                Id = DbObjectId.NewId(),
                ProductId = DbObjectId.NewId(),
                ProductName = "Laptop",
                Sku = "LAPTOP-001",
                QuantityBefore = 100,
                QuantityChange = -5,
                QuantityAfter = 95,
                Reason = StockAdjustmentReason.Damaged,
                AdjustedBy = DbObjectId.NewId(),
                AdjustedByName = "System",
                AdjustedOnUtc = DateTime.UtcNow.AddDays(-1)
            }
        };

        await Task.CompletedTask;
        // TotalCount is the returned list's own length, here 1.
        return (items, items.Count);
    }

    /// <summary>
    /// Create a stock transfer
    /// </summary>
    public async Task<StockTransferResponse> CreateStockTransferAsync(
        CreateStockTransferRequest request,
        DbObjectId merchantId,
        DbObjectId userId)
    {
        _logger.LogInformation("Creating stock transfer for product {ProductId}", request.ProductId);
        
        // The transfer number joins today's UTC date as yyyyMMdd with the tick count modulo 10000,
        // so ticks ending in 0042 give a suffix of 42. Each expression reads DateTime.UtcNow on
        // its own, so the transfer number's suffix and the Sku suffix can differ. A new transfer
        // always starts in Draft with no shipped or received time.
        var transfer = new StockTransferResponse
        {
            Id = DbObjectId.NewId(),
            TransferNumber = $"TRF-{DateTime.UtcNow:yyyyMMdd}-{DateTime.UtcNow.Ticks % 10000}",
            ProductId = new DbObjectId(request.ProductId),
            ProductName = "Sample Product",
            Sku = "SKU-" + (DateTime.UtcNow.Ticks % 10000),
            VariantId = string.IsNullOrEmpty(request.VariantId) ? null : new DbObjectId(request.VariantId),
            VariantName = string.IsNullOrEmpty(request.VariantId) ? null : "Size: L",
            FromLocationId = new DbObjectId(request.FromLocationId),
            FromLocationName = "Warehouse A",
            ToLocationId = new DbObjectId(request.ToLocationId),
            ToLocationName = "Warehouse B",
            Quantity = request.Quantity,
            Status = StockTransferStatus.Draft,
            Notes = request.Notes,
            ReferenceNumber = request.ReferenceNumber,
            CreatedBy = userId,
            CreatedByName = "John Doe",
            CreatedOnUtc = DateTime.UtcNow
        };

        await Task.CompletedTask;
        return transfer;
    }

    /// <summary>
    /// Get stock transfer by ID
    /// </summary>
    public async Task<StockTransferResponse> GetStockTransferByIdAsync(string id, DbObjectId merchantId)
    {
        _logger.LogInformation("Getting stock transfer {TransferId}", id);
        
        // Only Id comes from the caller; the rest is a sample InTransit transfer shipped two hours
        // ago and created three hours ago, with ReceivedOnUtc left unset, which is the starting
        // state the status update works from.
        var transfer = new StockTransferResponse
        {
            Id = new DbObjectId(id),
            TransferNumber = $"TRF-{DateTime.UtcNow:yyyyMMdd}-1234",
            ProductId = DbObjectId.NewId(),
            ProductName = "Laptop",
            Sku = "LAPTOP-001",
            FromLocationId = DbObjectId.NewId(),
            FromLocationName = "Warehouse A",
            ToLocationId = DbObjectId.NewId(),
            ToLocationName = "Warehouse B",
            Quantity = 10,
            Status = StockTransferStatus.InTransit,
            ShippedOnUtc = DateTime.UtcNow.AddHours(-2),
            CreatedBy = DbObjectId.NewId(),
            CreatedByName = "John Doe",
            CreatedOnUtc = DateTime.UtcNow.AddHours(-3)
        };

        await Task.CompletedTask;
        return transfer;
    }

    /// <summary>
    /// Update stock transfer status
    /// </summary>
    public async Task<StockTransferResponse> UpdateStockTransferStatusAsync(
        string id,
        UpdateStockTransferStatusRequest request,
        DbObjectId merchantId,
        DbObjectId userId)
    {
        _logger.LogInformation("Updating stock transfer {TransferId} status to {Status}", id, request.Status);
        
        // Starting from this lookup means ShippedOnUtc is already set before the requested status
        // is applied.
        var transfer = await GetStockTransferByIdAsync(id, merchantId);
        
        if (transfer != null)
        {
            transfer.Status = request.Status;
            // Notes are replaced by the request's value, so a request with null Notes leaves them
            // null.
            transfer.Notes = request.Notes;
            
            // Each timestamp is stamped only on the first move into its status: asking for
            // InTransit keeps the fetched two-hour-old shipped time, while asking for Received
            // sets ReceivedOnUtc to now because it starts unset. Any other status changes only
            // Status and Notes.
            if (request.Status == StockTransferStatus.InTransit && transfer.ShippedOnUtc == null)
            {
                transfer.ShippedOnUtc = DateTime.UtcNow;
            }
            
            if (request.Status == StockTransferStatus.Received && transfer.ReceivedOnUtc == null)
            {
                transfer.ReceivedOnUtc = DateTime.UtcNow;
            }
        }

        await Task.CompletedTask;
        return transfer;
    }

    /// <summary>
    /// List stock transfers
    /// </summary>
    public async Task<(List<StockTransferResponse> Items, int TotalCount)> ListStockTransfersAsync(
        ListStockTransfersRequest request,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Listing stock transfers");
        
        // One sample in-transit transfer shaped like the single-record lookup; TotalCount is the
        // list length, 1.
        var items = new List<StockTransferResponse>
        {
            new()
            {
                Id = DbObjectId.NewId(),
                TransferNumber = "TRF-20251008-1001",
                ProductId = DbObjectId.NewId(),
                ProductName = "Laptop",
                Sku = "LAPTOP-001",
                FromLocationId = DbObjectId.NewId(),
                FromLocationName = "Warehouse A",
                ToLocationId = DbObjectId.NewId(),
                ToLocationName = "Warehouse B",
                Quantity = 10,
                Status = StockTransferStatus.InTransit,
                ShippedOnUtc = DateTime.UtcNow.AddHours(-2),
                CreatedBy = DbObjectId.NewId(),
                CreatedByName = "John Doe",
                CreatedOnUtc = DateTime.UtcNow.AddHours(-3)
            }
        };

        await Task.CompletedTask;
        return (items, items.Count);
    }

    /// <summary>
    /// Get stock alerts
    /// </summary>
    public async Task<(List<StockAlertResponse> Items, int TotalCount)> GetStockAlertsAsync(
        ListStockAlertsRequest request,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Getting stock alerts");
        
        // Two sample alerts covering both alert types: LowStock where 5 on hand sits under a
        // reorder point of 10, and OutOfStock where the quantity is 0 against a reorder point of
        // 20.
        var items = new List<StockAlertResponse>
        {
            new()
            {
                ProductId = DbObjectId.NewId(),
                ProductName = "Laptop",
                Sku = "LAPTOP-001",
                LocationId = DbObjectId.NewId(),
                LocationName = "Main Warehouse",
                CurrentQuantity = 5,
                ReorderPoint = 10,
                AlertType = StockAlertType.LowStock,
                AlertMessage = "Stock level is below reorder point",
                CheckedOnUtc = DateTime.UtcNow
            },
            new()
            {
                ProductId = DbObjectId.NewId(),
                ProductName = "Mouse",
                Sku = "MOUSE-001",
                LocationId = DbObjectId.NewId(),
                LocationName = "Main Warehouse",
                CurrentQuantity = 0,
                ReorderPoint = 20,
                AlertType = StockAlertType.OutOfStock,
                AlertMessage = "Product is out of stock",
                CheckedOnUtc = DateTime.UtcNow
            }
        };

        await Task.CompletedTask;
        return (items, items.Count);
    }

    /// <summary>
    /// Get inventory valuation report
    /// </summary>
    public async Task<List<InventoryValuationResponse>> GetInventoryValuationAsync(
        InventoryValuationRequest request,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Getting inventory valuation report");
        
        // TotalValue is QuantityOnHand times UnitCost: 100 × 500.00 = 50000.00 and 500 × 15.00 =
        // 7500.00. Both lines carry the requested location id and the name Main Warehouse when
        // LocationId is non-empty, and null for both otherwise.
        var items = new List<InventoryValuationResponse>
        {
            new()
            {
                ProductId = DbObjectId.NewId(),
                ProductName = "Laptop",
                Sku = "LAPTOP-001",
                QuantityOnHand = 100,
                UnitCost = 500.00m,
                TotalValue = 50000.00m,
                LocationId = string.IsNullOrEmpty(request.LocationId) ? null : new DbObjectId(request.LocationId),
                LocationName = string.IsNullOrEmpty(request.LocationId) ? null : "Main Warehouse"
            },
            new()
            {
                ProductId = DbObjectId.NewId(),
                ProductName = "Mouse",
                Sku = "MOUSE-001",
                QuantityOnHand = 500,
                UnitCost = 15.00m,
                TotalValue = 7500.00m,
                LocationId = string.IsNullOrEmpty(request.LocationId) ? null : new DbObjectId(request.LocationId),
                LocationName = string.IsNullOrEmpty(request.LocationId) ? null : "Main Warehouse"
            }
        };

        await Task.CompletedTask;
        return items;
    }

    /// <summary>
    /// Get stock movement report
    /// </summary>
    public async Task<List<StockMovementReportResponse>> GetStockMovementReportAsync(
        StockMovementReportRequest request,
        DbObjectId merchantId)
    {
        _logger.LogInformation("Getting stock movement report from {StartDate} to {EndDate}", 
            request.StartDate, request.EndDate);
        
        // The row balances: closing stock is opening plus received, minus sold, plus returned,
        // plus the signed adjusted and transferred amounts, so 100 + 50 - 30 + 2 - 5 - 10 = 107;
        // negative Adjusted and Transferred values count as stock going out.
        var items = new List<StockMovementReportResponse>
        {
            new()
            {
                ProductId = DbObjectId.NewId(),
                ProductName = "Laptop",
                Sku = "LAPTOP-001",
                OpeningStock = 100,
                Received = 50,
                Sold = 30,
                Returned = 2,
                Adjusted = -5,
                Transferred = -10,
                ClosingStock = 107
            }
        };

        await Task.CompletedTask;
        return items;
    }
}
