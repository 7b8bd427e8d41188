using TorroZo.Data;

namespace TorroZo.Common.Products;

/// <summary>
/// A price of a legacy product or variant for one purpose, from a minimum quantity
/// </summary>
[DbCollection("tier_prices")]
public class TierPrice : BaseEntity
{
    public long ProductId { get; set; }
    public long? ProductVariantId { get; set; }
    public PricePurpose PricePurpose { get; set; }
    public int MinimumQuantity { get; set; }
    public decimal Price { get; set; }
}
