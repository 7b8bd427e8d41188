using TorroZo.Data;

namespace TorroZo.Common.Inventory;

/// <summary>
/// The stock of a legacy product at one location
/// </summary>
[DbCollection("product_stock_levels")]
public class ProductStockLevel : BaseEntity
{
    public long AccountId { get; set; }
    public long ProductId { get; set; }
    public string? Location { get; set; }
    public int Quantity { get; set; }
}
