/*
 * Request and response shapes for A/B tests. Creation takes the full settings, an update is
 * partial, and declaring a winner takes a variant and notes. The detail response copies the ABTest
 * fields, while the results response keeps a smaller subset without the variant setup.
 */
namespace TorroZo.Common.Biz.Campaigns;

/// <summary>
/// The values are declared without explicit numbers, so Draft is 0 and is what an unset status
/// reads as, and reordering the names changes the number behind each one.
/// </summary>
public enum ABTestStatus
{
    Draft,
    Running,
    Completed,
    WinnerDeclared
}

/// <summary>
/// Carries no status, dates, results or winner, so a caller cannot set those ABTest fields through
/// creation.
/// </summary>
public class CreateABTestRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int VariantAPercentage { get; set; }
    public string? VariantAConfigJson { get; set; }
    public string? VariantBConfigJson { get; set; }
    public int DurationHours { get; set; }
    public int MinimumSampleSize { get; set; }
    public decimal ConfidenceLevel { get; set; }
}

/// <summary>A partial update: null fields are left as they are</summary>
public class UpdateABTestRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Nullable value types let an explicit 0 be told apart from leaving the value unchanged.
    /// </summary>
    public int? VariantAPercentage { get; set; }
    public string? VariantAConfigJson { get; set; }
    public string? VariantBConfigJson { get; set; }
    public int? DurationHours { get; set; }
    public int? MinimumSampleSize { get; set; }
    public decimal? ConfidenceLevel { get; set; }
    public string? Notes { get; set; }
}

public class DeclareWinnerRequest
{
    /// <summary>"A" or "B", exactly</summary>
    public string WinningVariant { get; set; } = string.Empty;
    public string? Notes { get; set; }
}

public class ABTestDetailResponse
{
    public DbObjectId Id { get; set; }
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
    public string? ResultsJson { get; set; }
    public decimal ConfidenceLevel { get; set; }
    public bool IsSignificant { get; set; }
    public string? WinningVariant { get; set; }
    public DateTime? WinnerDeclaredOnUtc { get; set; }
    public string? Notes { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? UpdatedOnUtc { get; set; }
}

/// <summary>
/// Leaves out the split, the variant configurations, the sample size and the duration, and keeps
/// only the fields that describe the outcome.
/// </summary>
public class ABTestResultsResponse
{
    public DbObjectId Id { get; set; }
    public DbObjectId CampaignId { get; set; }
    public string Name { get; set; } = string.Empty;
    public ABTestStatus Status { get; set; }
    public DateTime? StartedOnUtc { get; set; }
    public DateTime? EndedOnUtc { get; set; }
    public string? ResultsJson { get; set; }
    public bool IsSignificant { get; set; }
    public string? WinningVariant { get; set; }
    public decimal ConfidenceLevel { get; set; }
    public string? Notes { get; set; }
}
