/*
 * Stores a merchant's named product category as a database document, holding only its owner and
 * its name.
 */
using TorroZo.Data;

namespace TorroZo.Common.Biz.Products;

[DbCollection("biz_product_categories")]
public class ProductCategory : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = string.Empty;
}
