/*
 * Enums and request and response shapes for lead scoring and for lead-nurturing campaigns. Scoring
 * rules are created, partly updated and listed through these types. A lead's score is changed by a
 * signed amount, and it is read back with its breakdown as a dictionary instead of the JSON string
 * that the stored LeadScore keeps. Nurturing campaigns are created with typed steps, listed by
 * status, and returned with their steps as a list, where the stored campaign keeps StepsJson.
 * Enrolling a lead answers with a success flag, a message and an optional enrolment id.
 */
namespace TorroZo.Common.Biz.Marketing;

/// <summary>
/// Low is member zero, so a score whose level is never set reads as Low.
/// </summary>
public enum EngagementLevel
{
    Low,
    Medium,
    High
}

/// <summary>The status of a lead-nurturing campaign; only an Active campaign takes enrolments</summary>
public enum CampaignStatus
{
    /// <summary>
    /// Draft is member zero and so the default, which means a campaign whose status is never set
    /// does not take enrolments until it moves to Active.
    /// </summary>
    Draft,
    Active,
    Paused,
    Completed
}

/// <summary>
/// Demographic is member zero, so it is the category of a rule created without one.
/// </summary>
public enum LeadScoringCategory
{
    Demographic,
    Behavioral,
    Engagement
}

public class NurturingStep
{
}

/// <summary>
/// Worked example: a stored total of 40 with a ScoreChange of -15 gives 25.
/// </summary>
public class UpdateLeadScoreRequest
{
    /// <summary>Added to the lead's score (negative to take off)</summary>
    public int ScoreChange { get; set; }
}

public class CreateLeadScoringRuleRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string TriggerEvent { get; set; } = string.Empty;
    /// <summary>
    /// Signed, so a rule can take points off as well as add them.
    /// </summary>
    public int ScoreChange { get; set; }
    public string? ConditionsJson { get; set; }
    public LeadScoringCategory Category { get; set; }
    /// <summary>
    /// FrequencyLimit and FrequencyPeriodDays are nullable and independent; nothing in this type
    /// requires them to be set together.
    /// </summary>
    public int? FrequencyLimit { get; set; }
    public int? FrequencyPeriodDays { get; set; }
    /// <summary>
    /// When rules are listed, higher values come first, following ListLeadScoringRulesRequest.
    /// </summary>
    public int Priority { get; set; }
}

/// <summary>A partial update: null fields are left as they are</summary>
public class UpdateLeadScoringRuleRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? TriggerEvent { get; set; }
    public int? ScoreChange { get; set; }
    public string? ConditionsJson { get; set; }
    public LeadScoringCategory? Category { get; set; }
    /// <summary>
    /// Active state can be changed only on update; the create request has no IsActive field.
    /// </summary>
    public bool? IsActive { get; set; }
    public int? FrequencyLimit { get; set; }
    public int? FrequencyPeriodDays { get; set; }
    public int? Priority { get; set; }
}

/// <summary>Filters and a page counted from 1 (PageSize &lt;= 0: all); highest priority first</summary>
public class ListLeadScoringRulesRequest
{
    public LeadScoringCategory? Category { get; set; }
    public bool? IsActive { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class CreateLeadNurturingCampaignRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? TargetCriteriaJson { get; set; }
    /// <summary>
    /// Not nullable, so an omitted minimum arrives as 0, while an omitted MaxScoreThreshold stays
    /// null.
    /// </summary>
    public int MinScoreThreshold { get; set; }
    public int? MaxScoreThreshold { get; set; }
    /// <summary>
    /// Typed steps here, where the stored campaign holds a StepsJson array string.
    /// </summary>
    public List<NurturingStep>? Steps { get; set; }
}

/// <summary>A status filter and a page counted from 1 (PageSize &lt;= 0: all); newest first</summary>
public class ListLeadNurturingCampaignsRequest
{
    public CampaignStatus? Status { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class EnrollLeadRequest
{
}

public class GetLeadScoreResponse
{
    public string Id { get; set; } = string.Empty;
    public string LeadId { get; set; } = string.Empty;
    public int TotalScore { get; set; }
    /// <summary>
    /// Keyed by the name of each score part, with integer points; this is the typed form of the
    /// stored ScoreBreakdownJson object.
    /// </summary>
    public Dictionary<string, int> ScoreBreakdown { get; set; } = new();
    public string Grade { get; set; } = string.Empty;
    public string? QualificationStatus { get; set; }
    public DateTime? LastActivityUtc { get; set; }
    public EngagementLevel EngagementLevel { get; set; }
    public string? NextActionRecommended { get; set; }
}

public class LeadScoringRuleResponse
{
    public string Id { get; set; } = string.Empty;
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
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? UpdatedOnUtc { get; set; }
}

public class LeadNurturingCampaignResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? TargetCriteriaJson { get; set; }
    public int MinScoreThreshold { get; set; }
    public int? MaxScoreThreshold { get; set; }
    /// <summary>
    /// Non-null and empty by default; the stored campaign keeps the same steps in StepsJson.
    /// </summary>
    public List<NurturingStep> Steps { get; set; } = new();
    public CampaignStatus Status { get; set; }
    public DateTime? StartDateUtc { get; set; }
    public DateTime? EndDateUtc { get; set; }
    public int TotalEnrolled { get; set; }
    public int TotalCompleted { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? UpdatedOnUtc { get; set; }
}

public class EnrollLeadResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a failed enrolment can answer without an id.
    /// </summary>
    public string? EnrollmentId { get; set; }
}

public class PagedLeadScoringRulesResult
{
    public List<LeadScoringRuleResponse> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}

public class PagedLeadNurturingCampaignsResult
{
    public List<LeadNurturingCampaignResponse> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
