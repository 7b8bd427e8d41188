using TorroZo.Data;

namespace TorroZo.Common.Biz.Marketing;

/// <summary>
/// A merchant's lead-nurturing campaign: the leads it targets, its steps (StepsJson, a JSON array) and enrolment counts
/// </summary>
[DbCollection("biz_marketing_lead_nurturing_campaigns")]
public class LeadNurturingCampaign : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? TargetCriteriaJson { get; set; }
    public int MinScoreThreshold { get; set; }
    public int? MaxScoreThreshold { get; set; }
    public string StepsJson { get; set; } = "[]";
    public CampaignStatus Status { get; set; }
    public DateTime? StartDateUtc { get; set; }
    public DateTime? EndDateUtc { get; set; }
    public int TotalEnrolled { get; set; }
    public int TotalCompleted { get; set; }
}
