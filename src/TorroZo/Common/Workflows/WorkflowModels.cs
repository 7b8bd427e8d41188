namespace TorroZo.Common.Workflows;

/// <summary>The kind of record a workflow runs for; lower-cased into trigger routing keys</summary>
public enum WorkflowEntityType
{
    Order,
    Customer,
    Task,
    FormSubmission
}

/// <summary>What starts a workflow; lower-cased into trigger routing keys</summary>
public enum WorkflowTriggerType
{
    Created,
    Updated,
    StatusChanged,
    FormSubmitted,
    Manual
}

public enum WorkflowStateType
{
    Initial,
    Intermediate,
    Completed,
    Failed
}

public enum WorkflowInstanceStatus
{
    Active,
    Paused,
    Completed,
    Failed,
    Cancelled
}

/// <summary>When an action runs: on entering or leaving its state, on its transition, or when the workflow ends</summary>
public enum WorkflowActionTrigger
{
    OnEnter,
    OnExit,
    OnTransition,
    OnComplete,
    OnError
}

public enum WorkflowActionStatus
{
    Pending,
    Succeeded,
    Failed
}

/// <summary>What an action does; lower-cased into action routing keys</summary>
public enum WorkflowActionType
{
    SendEmail,
    SendNotification,
    CallWebhook,
    UpdateField,
    CreateTask
}

public class WorkflowStateDefinition
{
    public string StateId { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public WorkflowStateType Type { get; set; }
}

/// <summary>An allowed move from one state to another; a move with no such definition is refused</summary>
public class WorkflowTransitionDefinition
{
    public string TransitionId { get; set; } = string.Empty;
    public string FromStateId { get; set; } = string.Empty;
    public string ToStateId { get; set; } = string.Empty;
}

/// <summary>An action of a definition, tied to a state or a transition; also sent inside the action message</summary>
public class WorkflowActionDefinition
{
    public string StateId { get; set; } = string.Empty;
    public string? TransitionId { get; set; }
    public WorkflowActionTrigger Trigger { get; set; }
    public int ExecutionOrder { get; set; }
    public WorkflowActionType ActionType { get; set; }
    public string Name { get; set; } = string.Empty;
}

public class WorkflowTransitionLog
{
    public DateTime TransitionedOnUtc { get; set; }
    public string FromStateId { get; set; } = string.Empty;
    public string FromStateName { get; set; } = string.Empty;
    public string ToStateId { get; set; } = string.Empty;
    public string ToStateName { get; set; } = string.Empty;
    public DbObjectId TransitionedBy { get; set; }
    public bool IsAutomatic { get; set; }
    public string? Notes { get; set; }
}

/// <summary>The result of one action run, as the action executor reports it</summary>
public class WorkflowActionLog
{
    public string ActionId { get; set; } = string.Empty;
    public WorkflowActionStatus Status { get; set; }
    public string? ErrorMessage { get; set; }
    public DateTime ExecutedOnUtc { get; set; }
}

/// <summary>A merchant's instances filtered by entity, definition, status, current state and start dates; sorted, paged from 0</summary>
public class WorkflowInstanceQuery
{
    public DbObjectId MerchantId { get; set; }
    public WorkflowEntityType? EntityType { get; set; }
    public DbObjectId? EntityId { get; set; }
    public DbObjectId? WorkflowDefinitionId { get; set; }
    public WorkflowInstanceStatus? Status { get; set; }
    public string? CurrentStateId { get; set; }
    public DateTime? StartedOnUtcFrom { get; set; }
    public DateTime? StartedOnUtcTo { get; set; }
    public string? Sort { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
    public bool ExpectTotalCount { get; set; }
}

/// <summary>A page of instances; TotalRecordsCount counts every match when the query expects it</summary>
public class WorkflowInstanceCollection : List<WorkflowInstance>
{
    public int TotalRecordsCount { get; set; }
}

/// <summary>Sent to torrozo.workflows.triggers when an entity should be checked for workflows to start</summary>
public class WorkflowTriggerMessage
{
    public WorkflowEntityType EntityType { get; set; }
    public DbObjectId EntityId { get; set; }
    public WorkflowTriggerType TriggerType { get; set; }
    public string TriggerEvent { get; set; } = string.Empty;
    public DbObjectId MerchantId { get; set; }
    public DbObjectId TriggeredBy { get; set; }
    public Dictionary<string, object?>? ContextData { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

/// <summary>Sent to torrozo.workflows.actions for the action executor to run one action of an instance</summary>
public class WorkflowActionMessage
{
    public DbObjectId WorkflowInstanceId { get; set; }
    public DbObjectId WorkflowDefinitionId { get; set; }
    public WorkflowActionDefinition Action { get; set; } = new();
    public WorkflowEntityType EntityType { get; set; }
    public DbObjectId EntityId { get; set; }
    public string CurrentStateId { get; set; } = string.Empty;
    public DbObjectId MerchantId { get; set; }
    public Dictionary<string, object?>? ContextData { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}
