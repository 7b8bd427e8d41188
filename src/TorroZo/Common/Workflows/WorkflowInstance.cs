using TorroZo.Data;

namespace TorroZo.Common.Workflows;

/// <summary>
/// One run of a workflow definition for one entity: its current state, status, and the logs of its transitions and
/// action results
/// </summary>
[DbCollection("workflow_instances")]
public class WorkflowInstance : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId WorkflowDefinitionId { get; set; }
    public WorkflowEntityType EntityType { get; set; }
    public DbObjectId EntityId { get; set; }
    public string CurrentStateId { get; set; } = string.Empty;
    public string CurrentStateName { get; set; } = string.Empty;
    public WorkflowInstanceStatus Status { get; set; }
    public DateTime StartedOnUtc { get; set; }
    public DateTime LastTransitionOnUtc { get; set; }
    public DateTime? CompletedOnUtc { get; set; }
    public DateTime? PausedOnUtc { get; set; }
    public DbObjectId CreatedBy { get; set; }
    public DbObjectId UpdatedBy { get; set; }
    public string? ContextDataJson { get; set; }
    public List<WorkflowTransitionLog> TransitionHistory { get; set; } = new();
    public List<WorkflowActionLog> ActionHistory { get; set; } = new();
}
