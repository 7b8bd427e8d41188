using TorroZo.Data;

namespace TorroZo.Common.Products;

/// <summary>
/// A product of a legacy account, known by its legacy id
/// </summary>
[DbCollection("products")]
public class Product : BaseEntity
{
    public long LegacyId { get; set; }
    public long AccountId { get; set; }
    public string? Name { get; set; }
    public string? Sku { get; set; }
    public long ProductCategoryId { get; set; }
    public string? BrandName { get; set; }
    public bool IsEndProduct { get; set; }
    public EntityStatus Status { get; set; }
}
