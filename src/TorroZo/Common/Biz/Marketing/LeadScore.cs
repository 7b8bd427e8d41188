using TorroZo.Data;

namespace TorroZo.Common.Biz.Marketing;

/// <summary>
/// The running score of one lead of a merchant, with its grade (A-F) and engagement level
/// </summary>
[DbCollection("biz_marketing_lead_scores")]
public class LeadScore : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId LeadId { get; set; }
    public int TotalScore { get; set; }
    /// <summary>A JSON object of score parts by name</summary>
    public string ScoreBreakdownJson { get; set; } = "{}";
    public string Grade { get; set; } = string.Empty;
    public string? QualificationStatus { get; set; }
    public DateTime? LastActivityUtc { get; set; }
    public DateTime? LastScoreChangeUtc { get; set; }
    public EngagementLevel EngagementLevel { get; set; }
    public string? NextActionRecommended { get; set; }
}
