using TorroZo.Data;

namespace TorroZo.Common.Biz.Products;

/// <summary>
/// The sales, views, enquiries and reviews of a product
/// </summary>
[DbCollection("biz_product_performances")]
public class ProductPerformance : BaseEntity
{
    public DbObjectId ProductId { get; set; }
    public ProductPerformanceOverview? Overview { get; set; }
}
