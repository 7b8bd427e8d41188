using TorroZo.Data;

namespace TorroZo.Common.Directory;

/// <summary>
/// A node of a merchant's category tree for one purpose, carrying data of its kind
/// </summary>
[DbCollection("categories")]
public class Category<T> : BaseEntity where T : CategoryData
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId? ParentId { get; set; }
    public string? Name { get; set; }
    public string? Purpose { get; set; }
    public int SortOrder { get; set; }
    public T? CategoryData { get; set; }
}
