using TorroZo.Data;

namespace TorroZo.Common.Products;

/// <summary>
/// The sales, views, enquiries and reviews of a legacy product
/// </summary>
[DbCollection("product_performances")]
public class ProductPerformance : BaseEntity
{
    public long ProductId { get; set; }
    public int SalesCount { get; set; }
    public int WebViewCount { get; set; }
    public int EnquiryCount { get; set; }
    public int TotalReviews { get; set; }
    public double AverageStars { get; set; }
    public DateTime LastSaleOnUtc { get; set; }
    public DateTime LastWebViewOnUtc { get; set; }
}
