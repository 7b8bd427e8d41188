/*
 * Stores a campaign's A/B test as one document, with the variant configurations and the results
 * kept as JSON strings.
 */
using TorroZo.Data;

namespace TorroZo.Common.Biz.Campaigns;

/// <summary>
/// The A/B test of a campaign (one per campaign): the split, the variants, the stored results and the winner
/// </summary>
[DbCollection("biz_campaign_ab_tests")]
public class ABTest : BaseEntity
{
    public DbObjectId CampaignId { get; set; }
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public ABTestStatus Status { get; set; }
    public int VariantAPercentage { get; set; }
    public string? VariantAConfigJson { get; set; }
    public string? VariantBConfigJson { get; set; }
    public DateTime? StartedOnUtc { get; set; }
    public DateTime? EndedOnUtc { get; set; }
    public int DurationHours { get; set; }
    public int MinimumSampleSize { get; set; }
    /// <summary>
    /// Kept as an opaque JSON string that this type never parses, so IsSignificant and
    /// WinningVariant are not derived from it here.
    /// </summary>
    public string? ResultsJson { get; set; }
    public decimal ConfidenceLevel { get; set; }
    public bool IsSignificant { get; set; }
    /// <summary>
    /// A plain string with no check here; DeclareWinnerRequest documents the accepted values as
    /// exactly "A" or "B".
    /// </summary>
    public string? WinningVariant { get; set; }
    public DateTime? WinnerDeclaredOnUtc { get; set; }
    public string? Notes { get; set; }
    public DbObjectId? CreatedBy { get; set; }
}
