using TorroZo.Data;

namespace TorroZo.Common.Tags;

/// <summary>
/// A tag put on a legacy product
/// </summary>
[DbCollection("product_tags")]
public class ProductTag : BaseEntity
{
    public long TagId { get; set; }
    public long ProductId { get; set; }
    public string? Name { get; set; }
}
