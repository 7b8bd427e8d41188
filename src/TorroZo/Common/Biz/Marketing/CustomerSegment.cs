using TorroZo.Data;

namespace TorroZo.Common.Biz.Marketing;

/// <summary>
/// A named group of a merchant's customers: CriteriaJson is a MongoDB filter over the merchant's customers
/// (core_customers), e.g. {"name": {"$regex": "^A"}}; "{}" or empty takes them all. A refresh recounts them.
/// </summary>
[DbCollection("biz_marketing_customer_segments")]
public class CustomerSegment : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string CriteriaJson { get; set; } = string.Empty;
    public int CustomerCount { get; set; }
    public int EstimatedReach { get; set; }
    public bool IsActive { get; set; }
    public bool IsDynamic { get; set; }
    public SegmentRefreshFrequency? RefreshFrequency { get; set; }
    public List<string>? Tags { get; set; }
    public DateTime? LastRefreshedOnUtc { get; set; }
    public DbObjectId? CreatedBy { get; set; }
    public DbObjectId? UpdatedBy { get; set; }
}
