using TorroZo.Data;

namespace TorroZo.Common.Products;

/// <summary>
/// A legacy customer's sales order with its lines: the purchase history recommendations learn from
/// </summary>
[DbCollection("customer_orders")]
public class CustomerOrder : BaseEntity
{
    public long CustomerId { get; set; }
    public decimal OrderTotal { get; set; }
    public List<CustomerOrderItem> OrderItems { get; set; } = new();
}
