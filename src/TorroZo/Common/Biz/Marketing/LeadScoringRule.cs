using TorroZo.Data;

namespace TorroZo.Common.Biz.Marketing;

/// <summary>
/// A merchant's rule giving a score change to leads on a trigger event
/// </summary>
[DbCollection("biz_marketing_lead_scoring_rules")]
public class LeadScoringRule : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string TriggerEvent { get; set; } = string.Empty;
    public int ScoreChange { get; set; }
    public string? ConditionsJson { get; set; }
    public LeadScoringCategory Category { get; set; }
    public bool IsActive { get; set; }
    public int? FrequencyLimit { get; set; }
    public int? FrequencyPeriodDays { get; set; }
    public int Priority { get; set; }
}
