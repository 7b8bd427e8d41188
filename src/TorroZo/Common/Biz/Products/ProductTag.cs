using TorroZo.Data;

namespace TorroZo.Common.Biz.Products;

/// <summary>
/// A tag put on a product (Id is the tag's)
/// </summary>
[DbCollection("biz_product_tags")]
public class ProductTag : BaseEntity
{
    public DbObjectId ProductId { get; set; }
    public string? Name { get; set; }
}
