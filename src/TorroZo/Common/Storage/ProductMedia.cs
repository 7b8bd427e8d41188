using TorroZo.Data;

namespace TorroZo.Common.Storage;

/// <summary>
/// A picture or other file shown with a legacy product: a stored file item in display order
/// </summary>
[DbCollection("product_media")]
public class ProductMedia : BaseEntity
{
    public long ProductId { get; set; }
    public DbObjectId FileItemId { get; set; }
    public string? AltText { get; set; }
    public int DisplayOrder { get; set; }
}
