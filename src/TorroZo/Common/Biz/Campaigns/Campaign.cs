/*
 * Stores a merchant's campaign as one document, with segments and template referenced by id and
 * the metrics, A/B test and automation settings kept as JSON strings.
 */
using TorroZo.Data;

namespace TorroZo.Common.Biz.Campaigns;

/// <summary>
/// A merchant's marketing campaign sent on one channel to customer segments
/// </summary>
[DbCollection("biz_campaigns")]
public class Campaign : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Nullable here, but the summary and detail responses hold a non-null channel, so mapping a
    /// campaign that has no channel must choose a value.
    /// </summary>
    public CampaignChannelType? ChannelType { get; set; }
    public CampaignExecutionStatus Status { get; set; }
    public List<DbObjectId>? SegmentIds { get; set; }
    public DateTime? ScheduledDate { get; set; }
    public List<string>? Tags { get; set; }
    public DbObjectId? TemplateId { get; set; }
    public string? MetricsJson { get; set; }
    public string? ABTestConfigJson { get; set; }
    public string? AutomationConfigJson { get; set; }
    public DbObjectId? CreatedBy { get; set; }
    public DbObjectId? UpdatedBy { get; set; }
}
