namespace TorroZo.Services.Biz.Sales;

using Common.Biz.Sales;
using TorroZo.Data.Repositories.Biz.Sales;
using TorroZo.Data.Repositories.Core.Accounts;
using TorroZo.Services.Biz.Inventory;
using TorroZo.Services.Core.Accounts;

/// <summary>
/// Service for sales order management.
/// Orchestrates business logic, validation, calculations, and repository calls.
/// Follows DDD pattern: Thin repositories + Business logic in services.
/// </summary>
public class SalesOrderService : IOEliteService
{
    private readonly SalesOrderRepository _repository;
    private readonly CustomerRepository _customerRepository;
    private readonly NumberGenerationService _numberGenerationService;
    private readonly ProductStockService _stockService;

    public SalesOrderService(
        SalesOrderRepository repository,
        CustomerRepository customerRepository,
        NumberGenerationService numberGenerationService,
        ProductStockService stockService)
    {
        _repository = repository;
        _customerRepository = customerRepository;
        _numberGenerationService = numberGenerationService;
        _stockService = stockService;
    }

    #region Search & Query Operations

    /// <summary>
    /// Search sales orders with complex filtering, pagination, and sorting.
    /// Uses consolidated SalesOrderSearchParams for all search operations.
    /// </summary>
    public async Task<SalesOrderCollection> SearchOrdersAsync(
        SalesOrderSearchParams searchParams,
        DbObjectId merchantId)
    {
        var query = new SalesOrderQuery
        {
            MerchantId = merchantId,
            CustomerId = searchParams.CustomerId,
            CustomerName = searchParams.CustomerName,
            CustomerContactEmail = searchParams.CustomerContactEmail,
            CustomerContactPhoneNumber = searchParams.CustomerContactPhoneNumber,
            SalesChannelId = searchParams.SalesChannelId,
            CreatedOnUtcFrom = searchParams.StartDate,
            CreatedOnUtcTo = searchParams.EndDate,
            PageIndex = searchParams.Page - 1,
            PageSize = searchParams.PageSize,
            Sort = BuildSortString(searchParams.SortBy, searchParams.SortOrder),
            ExpectTotalCount = true
        };

        if (searchParams.Status.HasValue)
        {
            query.OrderStatuses = new List<OrderStatus> { searchParams.Status.Value };
        }

        return await _repository.SearchAsync(query);
    }

    /// <summary>
    /// Build MongoDB-style sort string from sort parameters
    /// </summary>
    private static string BuildSortString(string? sortBy, string? sortOrder)
    {
        if (string.IsNullOrEmpty(sortBy))
            return "created_on_utc desc";

        var sortDirection = sortOrder?.ToLower() == "asc" ? "asc" : "desc";
        return $"{sortBy.ToLower()} {sortDirection}";
    }

    /// <summary>
    /// Get order by ID with merchant ownership validation
    /// </summary>
    public async Task<SalesOrder?> GetByIdAsync(DbObjectId orderId, DbObjectId merchantId)
    {
        return await _repository.GetByIdAsync(orderId, merchantId);
    }

    /// <summary>
    /// Get order by order number
    /// </summary>
    public async Task<SalesOrder?> GetByOrderNumberAsync(string orderNumber, DbObjectId merchantId)
    {
        return await _repository.GetByOrderNumberAsync(orderNumber, merchantId);
    }

    #endregion

    #region Create Operations

    /// <summary>
    /// Create new sales order with validation, number generation, and stock reservation
    /// </summary>
    public async Task<SalesOrder> CreateAsync(
        CreateSalesOrderDto createDto,
        DbObjectId merchantId)
    {
        // Validate customer exists and belongs to merchant
        var customer = await _customerRepository.GetByIdAsync(createDto.CustomerId);
        if (customer == null)
            throw new InvalidOperationException($"Customer not found: {createDto.CustomerId}");

        if (customer.OwnerMerchantId != merchantId)
            throw new InvalidOperationException("Customer does not belong to merchant");

        // Generate unique order number
        var orderNumber = await _numberGenerationService.GenerateSalesOrderNumberAsync(merchantId);

        // Create sales order entity
        var salesOrder = new SalesOrder
        {
            OrderNumber = orderNumber,
            OwnerMerchantId = merchantId,
            CustomerId = createDto.CustomerId,
            CustomerName = customer.Name,
            SalesChannelId = createDto.SalesChannelId,
            OrderStatus = OrderStatus.Pending,
            BillingAddress = createDto.BillingAddress,
            ShippingAddress = createDto.ShippingAddress,
            Currency = createDto.Currency,
            Items = createDto.Items?.Select(item => new SalesOrderItem
            {
                Id = DbObjectId.NewId(),
                ProductId = item.ProductId,
                ProductVariantId = item.ProductVariantId,
                ProductName = item.ProductName,
                ProductVariantName = item.ProductVariantName,
                Quantity = item.Quantity,
                UnitPriceExclTax = item.UnitPriceExclTax,
                UnitPriceTax = item.UnitPriceTax,
                LineTotalExclTax = item.LineTotalExclTax,
                LineTotalTax = item.LineTotalTax,
                DiscountExclTax = item.DiscountExclTax,
                DiscountTax = item.DiscountTax,
                TaxRate = item.TaxRate
            }).ToList(),
            ItemsSubtotalExclTax = createDto.ItemsSubtotalExclTax,
            ItemsSubtotalTax = createDto.ItemsSubtotalTax,
            ShippingCostExclTax = createDto.ShippingCostExclTax,
            ShippingCostTax = createDto.ShippingCostTax,
            OrderTotalExclTax = createDto.OrderTotalExclTax,
            OrderTotalTax = createDto.OrderTotalTax,
            ShippingMethodId = createDto.ShippingMethodId,
            PaymentMethod = createDto.PaymentMethod
        };

        var createdOrder = await _repository.CreateAsync(salesOrder);
        if (createdOrder == null)
            throw new InvalidOperationException("Failed to create sales order");

        // Reserve stock for all items in the order
        if (createdOrder.Items != null && createdOrder.Items.Count > 0)
        {
            try
            {
                await _stockService.ReserveStockAsync(createdOrder.Id, createdOrder.Items, merchantId);
            }
            catch (InvalidOperationException ex)
            {
                // Rollback: delete the created order
                await _repository.DeleteAsync(createdOrder.Id, merchantId);
                throw new InvalidOperationException($"Cannot create order: {ex.Message}");
            }
        }

        return createdOrder;
    }

    #endregion

    #region Update Operations

    /// <summary>
    /// Update sales order fields; a status change goes through UpdateStatusAsync, which commits or releases stock
    /// </summary>
    public async Task<SalesOrder?> UpdateAsync(
        DbObjectId orderId,
        UpdateSalesOrderDto updateDto,
        DbObjectId merchantId)
    {
        var order = await _repository.GetByIdAsync(orderId, merchantId);
        if (order == null)
            return null;

        // Only update provided fields
        if (updateDto.OrderStatus.HasValue)
        {
            order = await UpdateStatusAsync(orderId, merchantId, updateDto.OrderStatus.Value) ?? order;
        }

        if (updateDto.FulfillmentStatus.HasValue)
        {
            order.FulfillmentStatus = updateDto.FulfillmentStatus.Value;
        }

        if (updateDto.PaymentStatus.HasValue)
        {
            order.PaymentStatus = updateDto.PaymentStatus.Value;
        }

        if (updateDto.ShippingTrackingNumber != null)
        {
            order.ShippingTrackingNumber = updateDto.ShippingTrackingNumber;
        }

        if (updateDto.ShippingNotes != null)
        {
            order.ShippingNotes = updateDto.ShippingNotes;
        }

        return await _repository.UpdateAsync(order);
    }

    /// <summary>
    /// Update order status with stock management
    /// When shipped: commit stock (decrements on-hand and releases reserved)
    /// When cancelled: release reserved stock
    /// </summary>
    public async Task<SalesOrder?> UpdateStatusAsync(
        DbObjectId orderId,
        DbObjectId merchantId,
        OrderStatus newStatus)
    {
        // Get order before status change for stock management
        var order = await _repository.GetByIdAsync(orderId, merchantId);
        if (order == null)
            return null;

        var oldStatus = order.OrderStatus;

        // Update order status
        var updatedOrder = await _repository.UpdateStatusAsync(orderId, merchantId, newStatus);
        if (updatedOrder == null)
            return null;

        // Manage stock based on status transition
        if (updatedOrder.Items != null && updatedOrder.Items.Count > 0)
        {
            // Commit stock when order is shipped (not when it was cancelled: its reservation was released)
            if (newStatus == OrderStatus.Shipped && oldStatus != OrderStatus.Shipped && oldStatus != OrderStatus.Cancelled)
            {
                await _stockService.CommitStockAsync(orderId, updatedOrder.Items, merchantId);
            }
            // Release stock when order is cancelled (not when it was shipped: its stock was committed)
            else if (newStatus == OrderStatus.Cancelled && oldStatus != OrderStatus.Cancelled && oldStatus != OrderStatus.Shipped)
            {
                await _stockService.ReleaseStockAsync(orderId, updatedOrder.Items, merchantId);
            }
        }

        return updatedOrder;
    }

    #endregion

    #region Delete Operations

    /// <summary>
    /// Delete order with merchant ownership validation
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId orderId, DbObjectId merchantId)
    {
        var order = await _repository.GetByIdAsync(orderId, merchantId);
        if (order == null)
            return false;

        // Check if order can be deleted (not shipped)
        if (order.OrderStatus == OrderStatus.Shipped)
        {
            throw new InvalidOperationException("Cannot delete shipped or delivered orders");
        }

        var deleted = await _repository.DeleteAsync(orderId, merchantId);

        // A pending or processing order still holds its reserved stock
        if (deleted && order.Items is { Count: > 0 } && order.OrderStatus is OrderStatus.Pending or OrderStatus.Processing)
        {
            await _stockService.ReleaseStockAsync(orderId, order.Items, merchantId);
        }

        return deleted;
    }

    #endregion
}

/// <summary>
/// Search/Filter parameters for sales order queries
/// </summary>
public class SalesOrderSearchParams
{
    public string? Search { get; set; }
    public OrderStatus? Status { get; set; }
    public DbObjectId? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerContactEmail { get; set; }
    public string? CustomerContactPhoneNumber { get; set; }
    public DbObjectId? SalesChannelId { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public string SortBy { get; set; } = "CreatedOnUtc";
    public string SortOrder { get; set; } = "desc";
}

/// <summary>
/// DTO for creating a new sales order
/// </summary>
public class CreateSalesOrderDto
{
    public DbObjectId CustomerId { get; set; }
    public DbObjectId? SalesChannelId { get; set; }
    public TorroZo.Common.Directory.Address BillingAddress { get; set; } = null!;
    public TorroZo.Common.Directory.Address ShippingAddress { get; set; } = null!;
    public TorroZo.Common.Directory.Currency Currency { get; set; } = null!;
    public List<CreateSalesOrderItemDto>? Items { get; set; }
    public decimal ItemsSubtotalExclTax { get; set; } = 0;
    public decimal ItemsSubtotalTax { get; set; } = 0;
    public decimal ShippingCostExclTax { get; set; } = 0;
    public decimal ShippingCostTax { get; set; } = 0;
    public decimal OrderTotalExclTax { get; set; } = 0;
    public decimal OrderTotalTax { get; set; } = 0;
    public DbObjectId? ShippingMethodId { get; set; }
    public TorroZo.Common.Payments.PaymentMethod PaymentMethod { get; set; }
}

/// <summary>
/// DTO for creating a sales order item
/// </summary>
public class CreateSalesOrderItemDto
{
    public DbObjectId? ProductId { get; set; }
    public DbObjectId? ProductVariantId { get; set; }
    public string? ProductName { get; set; }
    public string? ProductVariantName { get; set; }
    public decimal Quantity { get; set; }
    public decimal UnitPriceExclTax { get; set; } = 0;
    public decimal UnitPriceTax { get; set; } = 0;
    public decimal LineTotalExclTax { get; set; } = 0;
    public decimal LineTotalTax { get; set; } = 0;
    public decimal DiscountExclTax { get; set; } = 0;
    public decimal DiscountTax { get; set; } = 0;
    public decimal TaxRate { get; set; } = 0;
}

/// <summary>
/// DTO for updating a sales order
/// All properties are optional and only provided values will be updated
/// </summary>
public class UpdateSalesOrderDto
{
    public OrderStatus? OrderStatus { get; set; }
    public TorroZo.Common.Biz.Shipping.ShippingFulfillmentStatus? FulfillmentStatus { get; set; }
    public TorroZo.Common.Payments.PaymentStatus? PaymentStatus { get; set; }
    public string? ShippingTrackingNumber { get; set; }
    public string? ShippingNotes { get; set; }
}
