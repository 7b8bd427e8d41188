/*
 * Holds the stored form of a merchant's marketing automation, in one document for each automation:
 * configuration as JSON strings, an optional target segment, a time window, the recurrence
 * settings and counters of past runs.
 */
using TorroZo.Data;

namespace TorroZo.Common.Biz.Marketing;

/// <summary>
/// A merchant's marketing automation: trigger, conditions and actions as JSON, its schedule and run counts
/// </summary>
[DbCollection("biz_marketing_automations")]
public class MarketingAutomation : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// If not set, AutomationType reads as Welcome and Status reads as Draft, the first members of
    /// their enums.
    /// </summary>
    public AutomationType AutomationType { get; set; }
    public AutomationStatus Status { get; set; }
    public string? TriggerConfigJson { get; set; }
    public string? ConditionsJson { get; set; }
    public string? ActionsJson { get; set; }
    public DbObjectId? TargetSegmentId { get; set; }
    public bool IsRecurring { get; set; }
    public string? RecurrenceScheduleJson { get; set; }
    public DateTime? StartDateUtc { get; set; }
    public DateTime? EndDateUtc { get; set; }
    public DateTime? LastExecutedUtc { get; set; }
    public DateTime? NextExecutionUtc { get; set; }
    /// <summary>
    /// ExecutionCount, SuccessCount and FailureCount appear in no request type, so a create or
    /// update request cannot set them.
    /// </summary>
    public int ExecutionCount { get; set; }
    public int SuccessCount { get; set; }
    public int FailureCount { get; set; }
    public string? LastExecutionResultJson { get; set; }
    public int Priority { get; set; }
    public List<string>? Tags { get; set; }
    public DbObjectId? CreatedBy { get; set; }
}
