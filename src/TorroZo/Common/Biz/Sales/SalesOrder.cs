/*
 * Stores one sales order as a database document. Its line items, billing and shipping addresses
 * and currency are embedded objects rather than ids. The order, fulfilment and payment statuses
 * are three separate fields that can change independently. Totals are stored as excluding-tax and
 * tax parts, and nothing in the class computes them from the items.
 */
using TorroZo.Common.Biz.Shipping;
using TorroZo.Common.Directory;
using TorroZo.Common.Payments;
using TorroZo.Data;

namespace TorroZo.Common.Biz.Sales;

/// <summary>
/// A customer's order placed with a merchant
/// </summary>
[DbCollection("biz_sales_orders")]
public class SalesOrder : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string OrderNumber { get; set; } = string.Empty;
    public DbObjectId CustomerId { get; set; }
    public string? CustomerName { get; set; }
    public DbObjectId? SalesChannelId { get; set; }
    public List<SalesOrderItem> Items { get; set; } = new();
    public OrderStatus OrderStatus { get; set; }
    public ShippingFulfillmentStatus FulfillmentStatus { get; set; }
    public PaymentMethod PaymentMethod { get; set; }
    public PaymentStatus PaymentStatus { get; set; }
    /// <summary>
    /// The addresses and Currency start as new empty objects, so they are never null on a freshly
    /// created order.
    /// </summary>
    public Address BillingAddress { get; set; } = new();
    public Address ShippingAddress { get; set; } = new();
    public Currency Currency { get; set; } = new();
    public DbObjectId? ShippingMethodId { get; set; }
    public string? ShippingTrackingNumber { get; set; }
    public string? ShippingNotes { get; set; }
    public decimal ItemsSubtotalExclTax { get; set; }
    public decimal ItemsSubtotalTax { get; set; }
    public decimal ShippingCostExclTax { get; set; }
    public decimal ShippingCostTax { get; set; }
    public decimal OrderTotalExclTax { get; set; }
    public decimal OrderTotalTax { get; set; }
}
