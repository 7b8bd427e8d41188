using TorroZo.Common.Directory;
using TorroZo.Data;

namespace TorroZo.Common.Biz.Products;

/// <summary>
/// A price of a product or variant for one purpose, in a currency
/// </summary>
[DbCollection("biz_prices")]
public class Price : BaseEntity
{
    public DbObjectId? ProductId { get; set; }
    public DbObjectId? ProductVariantId { get; set; }
    public PricePurpose PricePurpose { get; set; }
    public decimal UnitPrice { get; set; }
    public Currency? Currency { get; set; }
}
