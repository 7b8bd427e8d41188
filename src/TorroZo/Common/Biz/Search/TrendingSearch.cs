using TorroZo.Data;

namespace TorroZo.Common.Biz.Search;

/// <summary>
/// A query searched often lately on a merchant's shop, as last computed
/// </summary>
[DbCollection("biz_trending_searches")]
public class TrendingSearch : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Query { get; set; } = string.Empty;
    public int SearchCount { get; set; }
    public decimal TrendingScore { get; set; }
}
