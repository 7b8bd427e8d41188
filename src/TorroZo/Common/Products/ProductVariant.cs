/*
 * Stores a variant of a product under an account, with its legacy id, name and SKU.
 */
using TorroZo.Data;

namespace TorroZo.Common.Products;

[DbCollection("product_variants")]
public class ProductVariant : BaseEntity
{
    public long LegacyId { get; set; }
    public long AccountId { get; set; }
    public long ProductId { get; set; }
    public string? Name { get; set; }
    public string? Sku { get; set; }
}
