/*
 * Tracks each product's stock for a merchant and moves units between the available and reserved
 * quantities as sales orders are reserved, committed or cancelled. Each changing method loads the
 * ProductStock record through ProductStockRepository, edits its quantities and saves it. It then
 * writes a log row through the private LogOperationAsync. The expected order is ReserveStockAsync
 * first, then CommitStockAsync on confirmation or ReleaseStockAsync on cancellation. For example,
 * with 10 available, reserving 3 gives 7 available and 3 reserved. Committing then gives 7 and 0,
 * while releasing instead gives 10 and 0. Bulk stock-level queries go through OeCore's cache.
 */
using TorroZo.Common.Global;
using TorroZo.Common.Biz.Inventory;
using TorroZo.Data.Repositories.Biz.Inventory;
using TorroZo.Common.Biz.Sales;

namespace TorroZo.Services.Biz.Inventory;

public class ProductStockService : IOEliteService
{
    /// <summary>
    /// Used only by GetProductStockLevelsAsync, for its cache lookup and cache write.
    /// </summary>
    private readonly OeCore _oeCore;
    private readonly ProductStockRepository _productStockRepository;
    /// <summary>
    /// Written by LogOperationAsync and read back by GetStockHistoryAsync.
    /// </summary>
    private readonly ProductStockOperationLogRepository _operationLogRepository;

    public ProductStockService(
        OeCore oeCore,
        ProductStockRepository productStockRepository,
        ProductStockOperationLogRepository operationLogRepository)
    {
        _oeCore = oeCore;
        _productStockRepository = productStockRepository;
        _operationLogRepository = operationLogRepository;
    }

    /// <summary>
    /// Retrieves product stock levels with caching support.
    /// </summary>
    /// <param name="query">Query parameters for filtering product stocks</param>
    /// <returns>Collection of product stock levels</returns>
    public Task<ProductStockCollection> GetProductStockLevelsAsync(ProductStockQuery query)
    {
        // The method is not async, so this ArgumentException is thrown straight from the call
        // rather than stored in the returned task.
        if (query.ProductId == DbObjectId.Empty)
            throw new ArgumentException("invalid product id", nameof(query.ProductId));

        // The fetchFreshData lambda reads the repository and passes the rows to CachemeAsync only
        // when there is at least one. An empty result is returned to the caller but never cached.
        return _oeCore.FindmeAsync(query, fetchFreshData: async () =>
        {
            var data = await _productStockRepository.GetProductStockLevelsAsync(query);
            if (data.Count > 0)
            {
                // Cache non-empty results
                await _oeCore.CachemeAsync(query, data, expirationInDays: 3, expireAfterSeconds: 86400);
            }
            return data;
        });
    }

    /// <summary>
    /// Reserves stock for a sales order without deducting from available quantity.
    /// </summary>
    public async Task<bool> ReserveStockAsync(
        DbObjectId orderId,
        List<SalesOrderItem> items,
        DbObjectId merchantId)
    {
        // Collects the items already reserved and saved during this call, so a later shortfall can
        // hand exactly those back.
        var reserved = new List<SalesOrderItem>();
        foreach (var item in items)
        {
            // Items with a null or empty ProductId are skipped. CommitStockAsync and
            // ReleaseStockAsync use the same rule, so all three handle the same subset of an
            // order's items.
            if (item.ProductId == null || item.ProductId.Value.IsNullOrEmpty())
                continue; // Skip items without product tracking (e.g., service items)

            var stock = await _productStockRepository.GetByProductIdAsync(
                item.ProductId.Value,
                item.ProductVariantId,
                merchantId);

            // Create stock record if not exists (for manual/service products)
            if (stock == null)
            {
                // This new record has zero available, so any positive quantity fails the check
                // below and the record is never saved. For example, a requested quantity of 1
                // gives 0 < 1, which releases and throws.
                stock = new ProductStock
                {
                    ProductId = item.ProductId.Value,
                    ProductVariantId = item.ProductVariantId,
                    OwnerMerchantId = merchantId,
                    AvailableQuantity = 0,
                    ReservedQuantity = 0,
                    AllocatedQuantity = 0
                };
            }

            // Validate availability; on failure give back what the earlier items reserved
            if (stock.AvailableQuantity < item.Quantity)
            {
                // Each earlier item was already saved, so undoing it takes compensating writes.
                // Suppose item A (2 units) was reserved and item B asks for 5 with only 3
                // available. A is moved back to available and logged as SalesOrderCancelled, and
                // then the exception is raised. The failing item is not in the list, so it is not
                // released.
                await ReleaseStockAsync(orderId, reserved, merchantId);
                throw new InvalidOperationException(
                    $"Insufficient stock for product {item.ProductName ?? item.ProductId.ToString()}. " +
                    $"Available: {stock.AvailableQuantity}, Requested: {item.Quantity}");
            }

            // Move to reserved
            stock.AvailableQuantity -= item.Quantity;
            stock.ReservedQuantity += item.Quantity;
            
            // Each item is saved before the next one is checked, which is why a failure needs the
            // release above rather than simply skipping the save.
            await _productStockRepository.SaveAsync(stock);
            
            // Log operation
            await LogOperationAsync(
                stock.Id,
                StockOperationType.SalesOrdered,
                item.Quantity,
                salesOrderId: orderId);
            // The item is added only after its save and log succeed, so the release list holds
            // exactly what was reserved.
            reserved.Add(item);
        }

        // True is returned whenever the loop finishes; a shortfall is reported only by the
        // exception.
        return true;
    }

    /// <summary>
    /// Removes committed stock from reserved when order is verified/confirmed.
    /// </summary>
    public async Task<bool> CommitStockAsync(
        DbObjectId orderId,
        List<SalesOrderItem> items,
        DbObjectId merchantId)
    {
        // Only ReservedQuantity drops here, because ReserveStockAsync already took these units out
        // of available.
        foreach (var item in items)
        {
            if (item.ProductId == null || item.ProductId.Value.IsNullOrEmpty())
                continue;

            var stock = await _productStockRepository.GetByProductIdAsync(
                item.ProductId.Value,
                item.ProductVariantId,
                merchantId);

            // Unlike ReserveStockAsync, nothing is undone here. Items earlier in the list stay
            // committed and saved when a later record is missing.
            if (stock == null)
                throw new InvalidOperationException($"Stock record not found for product {item.ProductId}");

            // Remove from reserved
            stock.ReservedQuantity -= item.Quantity;
            await _productStockRepository.SaveAsync(stock);
            
            // Log operation
            await LogOperationAsync(
                stock.Id,
                StockOperationType.SalesOrderCommitted,
                item.Quantity,
                salesOrderId: orderId);
        }

        return true;
    }

    /// <summary>
    /// Releases reserved stock back to available when order is cancelled.
    /// </summary>
    public async Task<bool> ReleaseStockAsync(
        DbObjectId orderId,
        List<SalesOrderItem> items,
        DbObjectId merchantId)
    {
        // Reverses ReserveStockAsync, and ReserveStockAsync also calls it to roll back a partial
        // reservation.
        foreach (var item in items)
        {
            if (item.ProductId == null || item.ProductId.Value.IsNullOrEmpty())
                continue;

            var stock = await _productStockRepository.GetByProductIdAsync(
                item.ProductId.Value,
                item.ProductVariantId,
                merchantId);

            // A missing record is skipped silently, whereas CommitStockAsync throws in that case.
            if (stock != null)
            {
                // Move from reserved back to available
                stock.ReservedQuantity -= item.Quantity;
                stock.AvailableQuantity += item.Quantity;
                await _productStockRepository.SaveAsync(stock);
                
                // Log operation
                await LogOperationAsync(
                    stock.Id,
                    StockOperationType.SalesOrderCancelled,
                    item.Quantity,
                    salesOrderId: orderId);
            }
        }

        return true;
    }

    /// <summary>
    /// Adds stock to a product (new purchase order, manual adjustment, etc.)
    /// </summary>
    public async Task<bool> AddStockAsync(
        DbObjectId productId,
        DbObjectId? productVariantId,
        decimal quantity,
        DbObjectId merchantId,
        DbObjectId? locationId = null,
        string? reason = null)
    {
        // This lookup also passes locationId, so a record kept for one location is separate from
        // another location's record of the same product.
        var stock = await _productStockRepository.GetByProductIdAsync(
            productId,
            productVariantId,
            merchantId,
            locationId);

        // A first restock creates the record with the whole quantity available, and both the
        // create and restock paths stamp LastRestockDate.
        if (stock == null)
        {
            // Create new stock record
            stock = new ProductStock
            {
                ProductId = productId,
                ProductVariantId = productVariantId,
                OwnerMerchantId = merchantId,
                LocationId = locationId,
                AvailableQuantity = quantity,
                ReservedQuantity = 0,
                AllocatedQuantity = 0,
                LastRestockDate = DateTime.UtcNow
            };
        }
        else
        {
            // Add to existing stock
            stock.AvailableQuantity += quantity;
            stock.LastRestockDate = DateTime.UtcNow;
        }

        // The record is saved before logging, and the log row is tied to stock.Id.
        await _productStockRepository.SaveAsync(stock);

        // Log operation
        await LogOperationAsync(
            stock.Id,
            StockOperationType.Restocked,
            quantity,
            reason: reason);
        return true;
    }

    /// <summary>
    /// Adjusts stock by manual input (positive or negative)
    /// </summary>
    public async Task<bool> AdjustStockAsync(
        DbObjectId productId,
        DbObjectId? productVariantId,
        decimal quantityChange,
        DbObjectId merchantId,
        StockOperationType operationType = StockOperationType.ManualAdjustment,
        string? reason = null)
    {
        // Unlike AddStockAsync, this never creates a record; a product with no stock record makes
        // it throw.
        var stock = await _productStockRepository.GetByProductIdAsync(
            productId,
            productVariantId,
            merchantId);

        if (stock == null)
            throw new InvalidOperationException($"Stock record not found for product {productId}");

        // quantityChange is signed and its result is not bounds-checked. For example, 2 available
        // with a change of -5 leaves -3.
        stock.AvailableQuantity += quantityChange;
        await _productStockRepository.SaveAsync(stock);

        // Log operation
        await LogOperationAsync(
            stock.Id,
            operationType,
            Math.Abs(quantityChange),
            reason: reason);
        return true;
    }

    /// <summary>
    /// Gets current stock level for a product
    /// </summary>
    public async Task<ProductStock?> GetStockLevelAsync(
        DbObjectId productId,
        DbObjectId? productVariantId,
        DbObjectId merchantId)
    {
        // Returns null when no record exists for the product, variant and merchant.
        return await _productStockRepository.GetByProductIdAsync(
            productId,
            productVariantId,
            merchantId);
    }

    /// <summary>
    /// Checks if product has sufficient available stock
    /// </summary>
    public async Task<bool> CheckStockAvailabilityAsync(
        DbObjectId productId,
        DbObjectId? productVariantId,
        decimal requiredQuantity,
        DbObjectId merchantId)
    {
        var stock = await _productStockRepository.GetByProductIdAsync(
            productId,
            productVariantId,
            merchantId);

        // A missing record counts as unavailable, even when requiredQuantity is 0.
        if (stock == null)
            return false;

        // Equality counts as enough: 5 available against 5 required returns true.
        return stock.AvailableQuantity >= requiredQuantity;
    }

    /// <summary>
    /// Gets stock operation history for a product stock
    /// </summary>
    public async Task<List<ProductStockOperationLog>> GetStockHistoryAsync(
        DbObjectId productStockId,
        int skip = 0,
        int limit = 50)
    {
        // skip and limit pass straight to the repository, with a default page of 50 entries.
        return await _operationLogRepository.GetByProductStockIdAsync(
            productStockId,
            skip,
            limit);
    }

    /// <summary>
    /// Helper method to log stock operations
    /// </summary>
    private async Task LogOperationAsync(
        DbObjectId productStockId,
        StockOperationType operationType,
        decimal volume,
        DbObjectId? salesOrderId = null,
        DbObjectId? shipmentId = null,
        string? reason = null)
    {
        // Sales-order operations fill SalesOrderId; restocks and adjustments leave it null.
        var log = new ProductStockOperationLog
        {
            ProductStockId = productStockId,
            SalesOrderId = salesOrderId,
            ShipmentId = shipmentId,
            OperationType = operationType,
            Volume = volume
        };

        await _operationLogRepository.CreateAsync(log);
    }
}
