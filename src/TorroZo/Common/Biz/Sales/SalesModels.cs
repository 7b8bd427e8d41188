/*
 * Declares the order status enum, the shape of a line item embedded in sales orders, a named list
 * type for orders and the filter used to list a merchant's orders. Every money figure on a line is
 * split into an amount excluding tax and the tax on that amount.
 */
namespace TorroZo.Common.Biz.Sales;

public enum OrderStatus
{
    Pending,
    Processing,
    Shipped,
    Delivered,
    Cancelled
}

public class SalesOrderItem
{
    /// <summary>
    /// Items carry their own Id even though they sit inside a SalesOrder document rather than in a
    /// collection of their own.
    /// </summary>
    public DbObjectId Id { get; set; }
    public DbObjectId? ProductId { get; set; }
    public DbObjectId? ProductVariantId { get; set; }
    public string? ProductName { get; set; }
    public string? ProductVariantName { get; set; }
    /// <summary>
    /// Quantity is a decimal, so fractional quantities can be stored.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal UnitPriceExclTax { get; set; }
    public decimal UnitPriceTax { get; set; }
    public decimal LineTotalExclTax { get; set; }
    public decimal LineTotalTax { get; set; }
    public decimal DiscountExclTax { get; set; }
    public decimal DiscountTax { get; set; }
    public decimal TaxRate { get; set; }
}

public class SalesOrderCollection : List<SalesOrder>
{
}

/// <summary>A merchant's orders filtered by customer, contact, channel, statuses and creation dates; sorted, paged from 0</summary>
public class SalesOrderQuery
{
    /// <summary>
    /// MerchantId is non-nullable, so every query is scoped to one merchant; all the other filters
    /// are optional.
    /// </summary>
    public DbObjectId MerchantId { get; set; }
    public DbObjectId? CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public string? CustomerContactEmail { get; set; }
    public string? CustomerContactPhoneNumber { get; set; }
    public DbObjectId? SalesChannelId { get; set; }
    public List<OrderStatus>? OrderStatuses { get; set; }
    public DateTime? CreatedOnUtcFrom { get; set; }
    public DateTime? CreatedOnUtcTo { get; set; }
    public string? Sort { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    public bool ExpectTotalCount { get; set; }
}
