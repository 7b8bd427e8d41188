using TorroZo.Data;

namespace TorroZo.Common.Biz.Inventory;

/// <summary>
/// The stock of a product (or variant) of a merchant at a location: available, reserved for orders and allocated
/// </summary>
[DbCollection("biz_product_stocks")]
public class ProductStock : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId ProductId { get; set; }
    public DbObjectId? ProductVariantId { get; set; }
    public DbObjectId? LocationId { get; set; }
    public decimal AvailableQuantity { get; set; }
    public decimal ReservedQuantity { get; set; }
    public decimal AllocatedQuantity { get; set; }
    public DateTime? LastRestockDate { get; set; }
}
