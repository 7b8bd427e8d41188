using TorroZo.Data;

namespace TorroZo.Common.Workflows;

/// <summary>
/// A merchant's workflow: the states an entity moves through, the allowed transitions and the actions to run; started
/// for an entity when its trigger fires and it is active
/// </summary>
[DbCollection("workflow_definitions")]
public class WorkflowDefinition : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public WorkflowEntityType EntityType { get; set; }
    public WorkflowTriggerType TriggerType { get; set; }
    public string TriggerEvent { get; set; } = string.Empty;
    public bool IsActive { get; set; }
    public List<WorkflowStateDefinition> States { get; set; } = new();
    public List<WorkflowTransitionDefinition> Transitions { get; set; } = new();
    public List<WorkflowActionDefinition> Actions { get; set; } = new();
}
