using TorroZo.Data;

namespace TorroZo.Common.Biz.Products;

/// <summary>
/// A named tag carrying data of its kind (a brand, for example)
/// </summary>
[DbCollection("biz_tags")]
public class Tag<T> : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public T? TagData { get; set; }
    public EntityStatus Status { get; set; }
}
