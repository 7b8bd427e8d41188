/*
 * Runs workflow instances for business entities: a trigger starts one instance per matching active
 * definition, and each instance then moves along the transitions its definition allows while the
 * actions tied to states, transitions and outcomes go to a publisher. Instance state is stored on
 * the persisted instance, which each instance-id operation loads through the instance repository,
 * scoped by merchant id, changes and writes back. A transition publishes OnExit actions of the old
 * state, then OnTransition actions of the edge, then OnComplete or OnError actions if the target
 * is terminal, saves the instance, and only then publishes OnEnter actions of a still-Active
 * target. Pause, resume and cancel only change status and timestamps, and action outcomes come
 * back through RecordActionResultAsync into the instance's action history.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Workflows;
using TorroZo.Data.Repositories.Workflows;

namespace TorroZo.Services.Workflows;

/// <summary>
/// Core workflow engine that manages workflow instances and state transitions
/// </summary>
public class WorkflowEngine : IOEliteService
{
  private readonly ILogger<WorkflowEngine> _logger;
  private readonly WorkflowDefinitionRepository _workflowDefinitionRepository;
  private readonly WorkflowInstanceRepository _workflowInstanceRepository;
  /// <summary>
  /// Receives every queued action together with its instance; this class does not run actions
  /// itself, it only hands them to this publisher.
  /// </summary>
  private readonly IWorkflowActionPublisher _actionPublisher;

  public WorkflowEngine(
      ILogger<WorkflowEngine> logger,
      WorkflowDefinitionRepository workflowDefinitionRepository,
      WorkflowInstanceRepository workflowInstanceRepository,
      IWorkflowActionPublisher actionPublisher)
  {
    _logger = logger;
    _workflowDefinitionRepository = workflowDefinitionRepository;
    _workflowInstanceRepository = workflowInstanceRepository;
    _actionPublisher = actionPublisher;
  }

  /// <summary>
  /// Start workflow instances for an entity triggered by an event or form submission
  /// </summary>
  public async Task<List<WorkflowInstance>> StartWorkflowsForEntityAsync(
      WorkflowEntityType entityType,
      DbObjectId entityId,
      WorkflowTriggerType triggerType,
      string triggerEvent,
      DbObjectId merchantId,
      DbObjectId triggeredBy,
      Dictionary<string, object> contextData = null)
  {
    _logger.LogInformation(
        "Starting workflows for entity {EntityType}:{EntityId} with trigger {TriggerType}:{TriggerEvent}",
        entityType, entityId, triggerType, triggerEvent);

    // Find active workflow definitions that match the trigger
    var workflows = await _workflowDefinitionRepository.GetActiveWorkflowsForTriggerAsync(
        merchantId, entityType, triggerType, triggerEvent);

    // No matching definition is not an error: the caller gets an empty list, never null.
    if (workflows.Count == 0)
    {
      _logger.LogDebug("No active workflows found for trigger {TriggerType}:{TriggerEvent}",
          triggerType, triggerEvent);
      return [];
    }

    var instances = new List<WorkflowInstance>();

    // Each definition is started on its own, so one failure is logged and skipped while the rest
    // still start. Example: three matching definitions where the second has no initial state give
    // a list of two instances.
    foreach (var definition in workflows)
    {
      try
      {
        // The same contextData dictionary is serialized into every instance started from this
        // trigger.
        var instance = await StartWorkflowInstanceAsync(
            definition, entityId, merchantId, triggeredBy, contextData);
        instances.Add(instance);
      }
      catch (Exception ex)
      {
        _logger.LogError(ex, "Failed to start workflow instance for definition {DefinitionId}",
            definition.Id);
      }
    }

    return instances;
  }

  /// <summary>
  /// Create a new workflow instance and queue initial actions
  /// </summary>
  private async Task<WorkflowInstance> StartWorkflowInstanceAsync(
      WorkflowDefinition definition,
      DbObjectId entityId,
      DbObjectId merchantId,
      DbObjectId triggeredBy,
      Dictionary<string, object> contextData = null)
  {
    // Find initial state
    var initialState = definition.States.FirstOrDefault(s => s.Type == WorkflowStateType.Initial)
        ?? throw new InvalidOperationException(
            $"Workflow definition {definition.Id} has no initial state");

    // Create workflow instance
    var instance = new WorkflowInstance
    {
      WorkflowDefinitionId = definition.Id,
      EntityType = definition.EntityType,
      EntityId = entityId,
      OwnerMerchantId = merchantId,
      CurrentStateId = initialState.StateId,
      CurrentStateName = initialState.Name,
      Status = WorkflowInstanceStatus.Active,
      StartedOnUtc = DateTime.UtcNow,
      LastTransitionOnUtc = DateTime.UtcNow,
      CreatedOnUtc = DateTime.UtcNow,
      UpdatedOnUtc = DateTime.UtcNow,
      CreatedBy = triggeredBy,
      UpdatedBy = triggeredBy,
      ContextDataJson = contextData != null ? JsonSerializer.Serialize(contextData) : null,
      TransitionHistory =
      [
        new WorkflowTransitionLog
        {
          // The first history entry has empty From fields, which marks the start of the instance
          // rather than a move from an earlier state.
          TransitionedOnUtc = DateTime.UtcNow,
          FromStateId = string.Empty,
          FromStateName = string.Empty,
          ToStateId = initialState.StateId,
          ToStateName = initialState.Name,
          TransitionedBy = triggeredBy,
          IsAutomatic = true,
          Notes = "Workflow started"
        }
      ],
      ActionHistory = []
    };

    // The instance is stored before its OnEnter actions are published. If publishing then throws,
    // the stored instance remains but the caller's loop catches the exception and leaves it out of
    // the returned list.
    await _workflowInstanceRepository.InsertAsync(instance);

    _logger.LogInformation(
        "Started workflow instance {InstanceId} for definition {DefinitionId} in state {StateId}",
        instance.Id, definition.Id, initialState.StateId);

    // Queue OnEnter actions for initial state
    await QueueStateActionsAsync(instance, definition, initialState.StateId, WorkflowActionTrigger.OnEnter);

    return instance;
  }

  /// <summary>
  /// Transition a workflow instance to a new state
  /// </summary>
  public async Task<WorkflowInstance> TransitionAsync(
      DbObjectId instanceId,
      string toStateId,
      DbObjectId merchantId,
      DbObjectId transitionedBy,
      string notes = null,
      bool isAutomatic = false)
  {
    // The lookup is scoped by merchant id, so an instance owned by another merchant is reported as
    // not found.
    var instance = await _workflowInstanceRepository.GetByIdAsync(instanceId, merchantId)
        ?? throw new InvalidOperationException($"Workflow instance {instanceId} not found");

    // Only Active instances can move; Paused, Completed, Failed and Cancelled instances all throw
    // here.
    if (instance.Status != WorkflowInstanceStatus.Active)
    {
      throw new InvalidOperationException(
          $"Cannot transition workflow instance {instanceId} - status is {instance.Status}");
    }

    var definition = await _workflowDefinitionRepository.GetByIdAsync(
        instance.WorkflowDefinitionId, merchantId)
        ?? throw new InvalidOperationException(
            $"Workflow definition {instance.WorkflowDefinitionId} not found");

    // Verify transition is valid
    if (!await CanTransitionAsync(instance, definition, toStateId))
    {
      throw new InvalidOperationException(
          $"Cannot transition from state {instance.CurrentStateId} to {toStateId}");
    }

    // The old state is captured before the instance is changed, because OnExit actions and the
    // history entry both need the state being left.
    var fromStateId = instance.CurrentStateId;
    var fromStateName = instance.CurrentStateName;

    // Get target state details
    var toState = definition.States.FirstOrDefault(s => s.StateId == toStateId)
        ?? throw new InvalidOperationException($"Target state {toStateId} not found in workflow definition");

    // Queue OnExit actions for current state
    await QueueStateActionsAsync(instance, definition, fromStateId, WorkflowActionTrigger.OnExit);

    // Queue OnTransition actions
    var transition = definition.Transitions.FirstOrDefault(t =>
        t.FromStateId == fromStateId && t.ToStateId == toStateId);

    // Same lookup as in CanTransitionAsync, which has already found a match for this current
    // state, so OnTransition actions are published for that edge.
    if (transition != null)
    {
      await QueueTransitionActionsAsync(instance, definition, transition.TransitionId);
    }

    // Update instance state
    instance.CurrentStateId = toStateId;
    // The display name comes from the definition's target state, not from the caller.
    instance.CurrentStateName = toState.Name;
    instance.LastTransitionOnUtc = DateTime.UtcNow;
    instance.UpdatedOnUtc = DateTime.UtcNow;
    instance.UpdatedBy = transitionedBy;

    // Add to transition history
    instance.TransitionHistory.Add(new WorkflowTransitionLog
    {
      TransitionedOnUtc = DateTime.UtcNow,
      FromStateId = fromStateId,
      FromStateName = fromStateName,
      ToStateId = toStateId,
      ToStateName = toState.Name,
      TransitionedBy = transitionedBy,
      IsAutomatic = isAutomatic,
      Notes = notes
    });

    // Check if entering terminal state
    if (toState.Type == WorkflowStateType.Completed)
    {
      // A Completed target ends the instance: it records the end time and publishes every
      // OnComplete action of the definition before the save below.
      instance.Status = WorkflowInstanceStatus.Completed;
      instance.CompletedOnUtc = DateTime.UtcNow;
      await QueueCompletionActionsAsync(instance, definition);
    }
    else if (toState.Type == WorkflowStateType.Failed)
    {
      // A Failed target ends the instance the same way but publishes the definition's OnError
      // actions instead.
      instance.Status = WorkflowInstanceStatus.Failed;
      instance.CompletedOnUtc = DateTime.UtcNow;
      await QueueErrorActionsAsync(instance, definition);
    }

    // The save comes after OnExit, OnTransition and any terminal actions are published. If one of
    // those publishes throws, this save is skipped and the stored instance keeps its old state,
    // though earlier actions in the sequence were already published.
    await _workflowInstanceRepository.UpdateAsync(instance);

    _logger.LogInformation(
        "Transitioned workflow instance {InstanceId} from {FromState} to {ToState}",
        instanceId, fromStateId, toStateId);

    // Queue OnEnter actions for new state (if not terminal)
    if (instance.Status == WorkflowInstanceStatus.Active)
    {
      // OnEnter actions run only for a non-terminal target. Example: moving into a Completed state
      // publishes OnExit, OnTransition and OnComplete actions but no OnEnter actions.
      await QueueStateActionsAsync(instance, definition, toStateId, WorkflowActionTrigger.OnEnter);
    }

    return instance;
  }

  /// <summary>
  /// Check if a transition is allowed
  /// </summary>
  public async Task<bool> CanTransitionAsync(
      WorkflowInstance instance,
      WorkflowDefinition definition,
      string toStateId)
  {
    // Check if transition exists
    var transition = definition.Transitions.FirstOrDefault(t =>
        t.FromStateId == instance.CurrentStateId && t.ToStateId == toStateId);

    // Permission rests only on a defined edge from the current state to the target; no other
    // condition on the edge is checked here.
    if (transition == null)
    {
      _logger.LogWarning(
          "No transition defined from {FromState} to {ToState} in workflow definition {DefinitionId}",
          instance.CurrentStateId, toStateId, definition.Id);
      return false;
    }

    // Completes without any asynchronous work; the result depends only on the definition's
    // transition list.
    await Task.CompletedTask;
    return true;
  }

  /// <summary>
  /// Queue actions for a specific state and trigger
  /// </summary>
  private async Task QueueStateActionsAsync(
      WorkflowInstance instance,
      WorkflowDefinition definition,
      string stateId,
      WorkflowActionTrigger trigger)
  {
    // Actions are filtered by both state and trigger and sorted by ascending ExecutionOrder;
    // OrderBy is stable, so actions with equal order keep their order from the definition.
    var actions = definition.Actions
        .Where(a => a.StateId == stateId && a.Trigger == trigger)
        .OrderBy(a => a.ExecutionOrder)
        .ToList();

    foreach (var action in actions)
    {
      // Each publish is awaited before the next, so the publisher sees actions in execution order,
      // and a throw stops the remaining ones.
      await _actionPublisher.PublishActionAsync(instance, action);
    }
  }

  /// <summary>
  /// Queue actions for a transition
  /// </summary>
  private async Task QueueTransitionActionsAsync(
      WorkflowInstance instance,
      WorkflowDefinition definition,
      string transitionId)
  {
    // Only OnTransition actions whose TransitionId matches the edge being taken are published.
    var actions = definition.Actions
        .Where(a => a.TransitionId == transitionId && a.Trigger == WorkflowActionTrigger.OnTransition)
        .OrderBy(a => a.ExecutionOrder)
        .ToList();

    foreach (var action in actions)
    {
      await _actionPublisher.PublishActionAsync(instance, action);
    }
  }

  /// <summary>
  /// Queue completion actions
  /// </summary>
  private async Task QueueCompletionActionsAsync(
      WorkflowInstance instance,
      WorkflowDefinition definition)
  {
    // OnComplete actions are not filtered by state or transition, so every one in the definition
    // is published.
    var actions = definition.Actions
        .Where(a => a.Trigger == WorkflowActionTrigger.OnComplete)
        .OrderBy(a => a.ExecutionOrder)
        .ToList();

    foreach (var action in actions)
    {
      await _actionPublisher.PublishActionAsync(instance, action);
    }
  }

  /// <summary>
  /// Queue error actions
  /// </summary>
  private async Task QueueErrorActionsAsync(
      WorkflowInstance instance,
      WorkflowDefinition definition)
  {
    // Like completion actions, every OnError action in the definition is published, whichever
    // state failed.
    var actions = definition.Actions
        .Where(a => a.Trigger == WorkflowActionTrigger.OnError)
        .OrderBy(a => a.ExecutionOrder)
        .ToList();

    foreach (var action in actions)
    {
      await _actionPublisher.PublishActionAsync(instance, action);
    }
  }

  /// <summary>
  /// Manually pause a workflow instance
  /// </summary>
  public async Task<WorkflowInstance> PauseAsync(
      DbObjectId instanceId,
      DbObjectId merchantId,
      DbObjectId pausedBy,
      string reason = null)
  {
    var instance = await _workflowInstanceRepository.GetByIdAsync(instanceId, merchantId)
        ?? throw new InvalidOperationException($"Workflow instance {instanceId} not found");

    // Only Active instances can be paused.
    if (instance.Status != WorkflowInstanceStatus.Active)
    {
      throw new InvalidOperationException(
          $"Cannot pause workflow instance {instanceId} - status is {instance.Status}");
    }

    // Pausing publishes no actions and leaves the current state unchanged.
    instance.Status = WorkflowInstanceStatus.Paused;
    instance.PausedOnUtc = DateTime.UtcNow;
    instance.UpdatedOnUtc = DateTime.UtcNow;
    instance.UpdatedBy = pausedBy;

    await _workflowInstanceRepository.UpdateAsync(instance);

    // The reason is only logged; it is not stored on the instance.
    _logger.LogInformation(
        "Paused workflow instance {InstanceId}. Reason: {Reason}",
        instanceId, reason ?? "None");

    return instance;
  }

  /// <summary>
  /// Resume a paused workflow instance
  /// </summary>
  public async Task<WorkflowInstance> ResumeAsync(
      DbObjectId instanceId,
      DbObjectId merchantId,
      DbObjectId resumedBy)
  {
    var instance = await _workflowInstanceRepository.GetByIdAsync(instanceId, merchantId)
        ?? throw new InvalidOperationException($"Workflow instance {instanceId} not found");

    // Only Paused instances can be resumed; resuming an Active instance throws.
    if (instance.Status != WorkflowInstanceStatus.Paused)
    {
      throw new InvalidOperationException(
          $"Cannot resume workflow instance {instanceId} - status is {instance.Status}");
    }

    instance.Status = WorkflowInstanceStatus.Active;
    // PausedOnUtc is cleared, and OnEnter actions of the current state are not published again on
    // resume.
    instance.PausedOnUtc = null;
    instance.UpdatedOnUtc = DateTime.UtcNow;
    instance.UpdatedBy = resumedBy;

    await _workflowInstanceRepository.UpdateAsync(instance);

    _logger.LogInformation("Resumed workflow instance {InstanceId}", instanceId);

    return instance;
  }

  /// <summary>
  /// Cancel a workflow instance
  /// </summary>
  public async Task<WorkflowInstance> CancelAsync(
      DbObjectId instanceId,
      DbObjectId merchantId,
      DbObjectId cancelledBy,
      string reason = null)
  {
    var instance = await _workflowInstanceRepository.GetByIdAsync(instanceId, merchantId)
        ?? throw new InvalidOperationException($"Workflow instance {instanceId} not found");

    // Cancellation is allowed from any status other than Completed or Cancelled, which includes
    // Active, Paused and Failed instances.
    if (instance.Status is WorkflowInstanceStatus.Completed or WorkflowInstanceStatus.Cancelled)
    {
      throw new InvalidOperationException(
          $"Cannot cancel workflow instance {instanceId} - status is {instance.Status}");
    }

    instance.Status = WorkflowInstanceStatus.Cancelled;
    // CompletedOnUtc holds the end time for cancelled instances as well as for finished ones; no
    // actions are published on cancel.
    instance.CompletedOnUtc = DateTime.UtcNow;
    instance.UpdatedOnUtc = DateTime.UtcNow;
    instance.UpdatedBy = cancelledBy;

    await _workflowInstanceRepository.UpdateAsync(instance);

    // As with pausing, the reason goes only to the log.
    _logger.LogInformation(
        "Cancelled workflow instance {InstanceId}. Reason: {Reason}",
        instanceId, reason ?? "None");

    return instance;
  }

  /// <summary>
  /// Record the result of an action execution
  /// </summary>
  public async Task RecordActionResultAsync(
      DbObjectId instanceId,
      DbObjectId merchantId,
      WorkflowActionLog actionLog)
  {
    var instance = await _workflowInstanceRepository.GetByIdAsync(instanceId, merchantId);

    // Unlike the other operations, a missing instance is logged and ignored instead of throwing,
    // so a late action result does not fail its sender.
    if (instance == null)
    {
      _logger.LogWarning(
          "Cannot record action result - workflow instance {InstanceId} not found",
          instanceId);
      return;
    }

    // No status check is made, so results are still appended to instances that are already
    // completed, failed or cancelled.
    instance.ActionHistory.Add(actionLog);
    instance.UpdatedOnUtc = DateTime.UtcNow;

    await _workflowInstanceRepository.UpdateAsync(instance);

    // A failed action is only logged; it does not change the instance status or publish OnError
    // actions.
    if (actionLog.Status == WorkflowActionStatus.Failed)
    {
      _logger.LogWarning(
          "Action {ActionId} failed for workflow instance {InstanceId}: {Error}",
          actionLog.ActionId, instanceId, actionLog.ErrorMessage);
    }
  }
}
