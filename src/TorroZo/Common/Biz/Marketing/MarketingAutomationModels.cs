/*
 * Enums and shapes for creating, updating, listing and reading a merchant's marketing automations
 * and their run logs. Requests carry the JSON configuration strings in the same form the stored
 * MarketingAutomation keeps them, and responses turn ids into strings. Run counters and the last
 * and next run times appear only in responses. The summary leaves out the JSON configuration for
 * lists, and the detail response carries every stored field, including the owner merchant id.
 */
namespace TorroZo.Common.Biz.Marketing;

/// <summary>
/// Draft is member zero, and the create request has no Status field, so a new automation's status
/// reads as Draft unless it is set.
/// </summary>
public enum AutomationStatus
{
    Draft,
    Active,
    Paused,
    Completed
}

/// <summary>
/// Welcome is member zero, so it is the type of a create request that omits AutomationType.
/// </summary>
public enum AutomationType
{
    Welcome,
    AbandonedCart,
    Birthday,
    ReEngagement,
    Custom
}

public class AutomationExecutionLogEntry
{
}

public class CreateMarketingAutomationRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public AutomationType AutomationType { get; set; }
    public string? TriggerConfigJson { get; set; }
    public string? ConditionsJson { get; set; }
    public string? ActionsJson { get; set; }
    public DbObjectId? TargetSegmentId { get; set; }
    /// <summary>
    /// IsRecurring and RecurrenceScheduleJson are separate fields; nothing in this type requires a
    /// schedule when IsRecurring is true.
    /// </summary>
    public bool IsRecurring { get; set; }
    public string? RecurrenceScheduleJson { get; set; }
    /// <summary>
    /// Both ends of the window are optional and given in UTC.
    /// </summary>
    public DateTime? StartDateUtc { get; set; }
    public DateTime? EndDateUtc { get; set; }
    public int Priority { get; set; }
    public List<string>? Tags { get; set; }
}

/// <summary>A partial update: null (or, for the name, empty) fields are left as they are</summary>
public class UpdateMarketingAutomationRequest
{
    /// <summary>
    /// Because null or empty keeps the current name, this request cannot set the name to blank.
    /// </summary>
    public string? Name { get; set; }
    public string? Description { get; set; }
    /// <summary>
    /// Status can be changed only through this request; the create request has no Status field.
    /// </summary>
    public AutomationStatus? Status { get; set; }
    public string? TriggerConfigJson { get; set; }
    public string? ConditionsJson { get; set; }
    public string? ActionsJson { get; set; }
    /// <summary>
    /// Null keeps the current segment, so this request cannot clear a target segment.
    /// </summary>
    public DbObjectId? TargetSegmentId { get; set; }
    public bool? IsRecurring { get; set; }
    public string? RecurrenceScheduleJson { get; set; }
    public DateTime? StartDateUtc { get; set; }
    public DateTime? EndDateUtc { get; set; }
    public int? Priority { get; set; }
    public List<string>? Tags { get; set; }
}

public class TriggerAutomationRequest
{
}

public class MarketingAutomationSummary
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public AutomationType AutomationType { get; set; }
    public AutomationStatus Status { get; set; }
    public bool IsRecurring { get; set; }
    public DateTime? LastExecutedUtc { get; set; }
    public DateTime? NextExecutionUtc { get; set; }
    public int ExecutionCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public List<string>? Tags { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? UpdatedOnUtc { get; set; }
}

public class MarketingAutomationDetailResponse
{
    public string Id { get; set; } = string.Empty;
    /// <summary>
    /// The owner merchant id appears, as a string, only in this response among the automation
    /// shapes.
    /// </summary>
    public string OwnerMerchantId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public AutomationType AutomationType { get; set; }
    public AutomationStatus Status { get; set; }
    public string? TriggerConfigJson { get; set; }
    public string? ConditionsJson { get; set; }
    public string? ActionsJson { get; set; }
    /// <summary>
    /// A string here, where the entity holds a nullable DbObjectId.
    /// </summary>
    public string? TargetSegmentId { get; set; }
    public bool IsRecurring { get; set; }
    public string? RecurrenceScheduleJson { get; set; }
    public DateTime? StartDateUtc { get; set; }
    public DateTime? EndDateUtc { get; set; }
    public DateTime? LastExecutedUtc { get; set; }
    public DateTime? NextExecutionUtc { get; set; }
    public int ExecutionCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public string? LastExecutionResultJson { get; set; }
    public int Priority { get; set; }
    public List<string>? Tags { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? UpdatedOnUtc { get; set; }
}

public class AutomationLogsResponse
{
    public string AutomationId { get; set; } = string.Empty;
    public string AutomationName { get; set; } = string.Empty;
    public List<AutomationExecutionLogEntry> Logs { get; set; } = new();
    public int TotalExecutions { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}

public class PagedMarketingAutomationResult
{
    /// <summary>
    /// Holds one page of summaries; the Page and PageSize fields repeat the page that was asked
    /// for.
    /// </summary>
    public List<MarketingAutomationSummary> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
