/*
 * Sends workflow trigger and action messages to a durable topic exchange through an optional queue
 * provider, and reports every outcome as a bool rather than throwing: a missing provider logs a
 * warning and returns false, and any exception is logged and returned as false. Triggers and
 * actions go to separate queues, with routing keys built from lowercased enum names. The batch
 * method reuses the single-action path one message at a time. PublishActionAsync builds an action
 * message from a workflow instance and an action definition, then takes that same path.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Abstractions;
using TorroZo.Common.Workflows;

namespace TorroZo.Services.Workflows;

/// <summary>
/// Service for publishing workflow messages to RabbitMQ
/// Handles sending triggers and actions through the message bus
/// </summary>
public class WorkflowMessagePublisher : IOEliteService, IWorkflowActionPublisher
{
    private readonly ILogger<WorkflowMessagePublisher> _logger;
    /// <summary>
    /// Null when no provider was supplied; every publish method checks it first and skips sending.
    /// </summary>
    private readonly IQueueProvider? _queueProvider;

    // Queue names for RabbitMQ
    private const string WorkflowTriggerQueue = "torrozo.workflows.triggers";
    private const string WorkflowActionQueue = "torrozo.workflows.actions";

    // Exchange and routing keys
    private const string WorkflowExchange = "torrozo.workflows";

    /// <summary>
    /// queueProvider defaults to null, so the publisher can be built without a queue, and each
    /// publish is then a logged no-op.
    /// </summary>
    public WorkflowMessagePublisher(
        ILogger<WorkflowMessagePublisher> logger,
        IQueueProvider? queueProvider = null)
    {
        _logger = logger;
        _queueProvider = queueProvider;
    }

    /// <summary>
    /// Publish a workflow trigger message
    /// Called when an entity triggers a workflow evaluation
    /// </summary>
    public async Task<bool> PublishWorkflowTriggerAsync(
        WorkflowEntityType entityType,
        DbObjectId entityId,
        WorkflowTriggerType triggerType,
        string triggerEvent,
        DbObjectId merchantId,
        DbObjectId triggeredBy,
        Dictionary<string, object?>? contextData = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Skip if queue provider is not available (e.g., during import/testing)
            if (_queueProvider == null)
            {
                _logger.LogWarning(
                    "Workflow trigger skipped - RabbitMQ queue provider not configured. " +
                    "Entity: {EntityType}/{EntityId}, Trigger: {TriggerType}/{TriggerEvent}",
                    entityType, entityId, triggerType, triggerEvent);
                // False here means nothing was sent, which is the same result a failed publish
                // gives.
                return false;
            }

            var message = new WorkflowTriggerMessage
            {
                EntityType = entityType,
                EntityId = entityId,
                TriggerType = triggerType,
                TriggerEvent = triggerEvent,
                MerchantId = merchantId,
                TriggeredBy = triggeredBy,
                ContextData = contextData,
                CreatedOnUtc = DateTime.UtcNow
            };

            // A durable, non-exclusive, non-auto-delete queue with persistent messages keeps
            // triggers across broker restarts. The routing key is trigger, then entity type, then
            // trigger type, all lowercased, so enum values named Order and Created would give
            // trigger.order.created, and topic bindings can match on either part.
            var success = await _queueProvider.PublishAsync(
                message: message,
                queueName: WorkflowTriggerQueue,
                routingKey: $"trigger.{entityType.ToString().ToLower()}.{triggerType.ToString().ToLower()}",
                exchange: WorkflowExchange,
                queueDurable: true,
                queueExclusive: false,
                queueAutoDelete: false,
                exchangeType: "topic",
                persistent: true,
                cancellationToken: cancellationToken);

            // Only a successful send is logged here; a false result from the provider is returned
            // without its own log entry.
            if (success)
            {
                _logger.LogInformation(
                    "Workflow trigger published: Entity={EntityType}/{EntityId}, Trigger={TriggerType}/{TriggerEvent}, Merchant={MerchantId}",
                    entityType, entityId, triggerType, triggerEvent, merchantId);
            }

            return success;
        }
        catch (Exception ex)
        {
            // Any exception, cancellation included, is logged and turned into false, so callers
            // only ever see the bool.
            _logger.LogError(
                ex,
                "Failed to publish workflow trigger: Entity={EntityType}/{EntityId}, Trigger={TriggerType}/{TriggerEvent}",
                entityType, entityId, triggerType, triggerEvent);
            return false;
        }
    }

    /// <summary>
    /// Publish a workflow action message
    /// Called to request execution of a workflow action
    /// </summary>
    public async Task<bool> PublishWorkflowActionAsync(
        WorkflowActionMessage actionMessage,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Skip if queue provider is not available (e.g., during import/testing)
            if (_queueProvider == null)
            {
                _logger.LogWarning(
                    "Workflow action skipped - RabbitMQ queue provider not configured. " +
                    "Action: {ActionType}/{ActionName}, Instance: {InstanceId}",
                    actionMessage.Action.ActionType, actionMessage.Action.Name, actionMessage.WorkflowInstanceId);
                return false;
            }

            // Routed as action followed by the lowercased action type, using the same exchange and
            // durable settings as triggers but the action queue.
            var success = await _queueProvider.PublishAsync(
                message: actionMessage,
                queueName: WorkflowActionQueue,
                routingKey: $"action.{actionMessage.Action.ActionType.ToString().ToLower()}",
                exchange: WorkflowExchange,
                queueDurable: true,
                queueExclusive: false,
                queueAutoDelete: false,
                exchangeType: "topic",
                persistent: true,
                cancellationToken: cancellationToken);

            if (success)
            {
                _logger.LogInformation(
                    "Workflow action published: Type={ActionType}, Instance={InstanceId}, Entity={EntityType}/{EntityId}",
                    actionMessage.Action.ActionType, actionMessage.WorkflowInstanceId,
                    actionMessage.EntityType, actionMessage.EntityId);
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(
                ex,
                "Failed to publish workflow action: Type={ActionType}, Instance={InstanceId}",
                actionMessage.Action.ActionType, actionMessage.WorkflowInstanceId);
            return false;
        }
    }

    /// <summary>
    /// Publish multiple workflow actions (batch operation)
    /// </summary>
    public async Task<int> PublishWorkflowActionsAsync(
        List<WorkflowActionMessage> actionMessages,
        CancellationToken cancellationToken = default)
    {
        var successCount = 0;

        foreach (var message in actionMessages)
        {
            // Messages are sent one after another in list order, and each call catches its own
            // errors, so one failure does not stop the rest. The count includes only sends that
            // returned true, and an empty list gives 0.
            if (await PublishWorkflowActionAsync(message, cancellationToken))
                successCount++;
        }

        _logger.LogInformation(
            "Batch published {SuccessCount}/{TotalCount} workflow actions",
            successCount, actionMessages.Count);

        return successCount;
    }

    /// <summary>
    /// Check if queue provider is available (not in import mode)
    /// </summary>
    public bool IsQueueProviderAvailable()
    {
        // Lets callers find out in advance whether publishes will be skipped.
        return _queueProvider != null;
    }

    /// <summary>
    /// IWorkflowActionPublisher interface implementation
    /// Called by WorkflowExecutionEngine to publish actions
    /// </summary>
    public async Task PublishActionAsync(WorkflowInstance instance, WorkflowActionDefinition action)
    {
        // Convert WorkflowInstance + WorkflowActionDefinition to WorkflowActionMessage
        var contextData = instance.ContextDataJson != null
            ? System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, object?>>(instance.ContextDataJson)
            : null;

        // ContextDataJson was deserialized just above, outside any try block, so invalid JSON
        // throws from this method, while a null ContextDataJson leaves ContextData null.
        // MerchantId is taken from the instance's OwnerMerchantId.
        var actionMessage = new WorkflowActionMessage
        {
            WorkflowInstanceId = instance.Id,
            WorkflowDefinitionId = instance.WorkflowDefinitionId,
            Action = action,
            EntityType = instance.EntityType,
            EntityId = instance.EntityId,
            CurrentStateId = instance.CurrentStateId,
            MerchantId = instance.OwnerMerchantId,
            ContextData = contextData,
            CreatedOnUtc = DateTime.UtcNow
        };

        // No cancellation token is passed, and the bool result is not returned, so a skipped or
        // failed send shows up only in the log.
        await PublishWorkflowActionAsync(actionMessage);
    }
}
