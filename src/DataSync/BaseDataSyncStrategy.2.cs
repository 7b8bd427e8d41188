using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TorroZo.Data;
using TorroZo.Services.Platform.Restme;
using TorroZo.Data.Platform.Restme;

namespace TorroZo.Services.DataSync;

/// <summary>
/// Base implementation for data synchronization strategies
/// Provides common functionality and patterns for implementing specific sync strategies
/// </summary>
/// <typeparam name="TEntity">The entity type that this strategy handles</typeparam>
/// <typeparam name="T">The database centre type used for data operations</typeparam>
public abstract class BaseDataSyncStrategy<TEntity, T> :
    IDataSyncStrategy<TEntity>, IDataSyncStrategy
    where TEntity : BaseEntity
    where T : DbCentre
{
    protected readonly ILogger _logger;
    protected readonly DataPopulationService<T> _dataPopulationService;
    protected readonly DataPopulationRepository<T> _repository;
    protected readonly CascadeUpdateService<T> _cascadeUpdateService;

    /// <summary>
    /// The name of this data sync strategy
    /// </summary>
    public abstract string StrategyName { get; }

    /// <summary>
    /// The type of entity that this strategy handles
    /// </summary>
    public abstract string EntityType { get; }

    /// <summary>
    /// The collection name for this entity type
    /// </summary>
    public abstract string CollectionName { get; }

    /// <summary>
    /// Initializes a new instance of the <see cref="BaseDataSyncStrategy{TEntity, T}"/> class
    /// </summary>
    /// <param name="logger">Logger instance</param>
    /// <param name="dataPopulationService">Data population service for refreshing denormalized fields</param>
    /// <param name="repository">Repository for entity operations</param>
    protected BaseDataSyncStrategy(
        ILogger logger,
        DataPopulationService<T> dataPopulationService,
        DataPopulationRepository<T> repository)
    {
        _logger = logger;
        _dataPopulationService = dataPopulationService;
        _repository = repository;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="BaseDataSyncStrategy{TEntity, T}"/> class with cascade update support
    /// </summary>
    /// <param name="logger">Logger instance</param>
    /// <param name="dataPopulationService">Data population service for refreshing denormalized fields</param>
    /// <param name="repository">Repository for entity operations</param>
    /// <param name="cascadeUpdateService">Cascade update service for handling chain reactions</param>
    protected BaseDataSyncStrategy(
        ILogger logger,
        DataPopulationService<T> dataPopulationService,
        DataPopulationRepository<T> repository,
        CascadeUpdateService<T> cascadeUpdateService)
        : this(logger, dataPopulationService, repository)
    {
        _cascadeUpdateService = cascadeUpdateService;
    }

    /// <summary>
    /// Gets the priority of this strategy
    /// Default implementation returns 100, override to customize
    /// </summary>
    public virtual int Priority => 100;

    /// <summary>
    /// Determines whether this strategy is enabled
    /// Default implementation returns true, override to add conditional logic
    /// </summary>
    public virtual bool IsEnabled => true;

    /// <summary>
    /// Determines whether this strategy can handle the specified entity type
    /// </summary>
    /// <param name="entityType">The entity type to check</param>
    /// <returns>True if this strategy can handle the specified entity type</returns>
    public virtual bool CanHandle(string entityType)
    {
        if (!IsEnabled)
        {
            _logger.LogDebug("Strategy {StrategyName} is disabled", StrategyName);
            return false;
        }

        if (!string.IsNullOrEmpty(entityType) &&
            string.Equals(entityType, EntityType, StringComparison.OrdinalIgnoreCase))
            return true;

        return false;
    }

    /// <summary>
    /// Executes the data synchronization strategy for the specified entity
    /// </summary>
    /// <param name="entityId">The unique identifier of the entity to synchronize</param>
    /// <param name="forceRefresh">Whether to force a full refresh even if data appears up-to-date</param>
    /// <param name="fieldsToRefresh">Optional list of specific fields to refresh, null for all denormalized fields</param>
    /// <param name="cancellationToken">Cancellation token for async operation</param>
    /// <returns>Result indicating success or failure of the synchronization operation</returns>
    public async Task<DataSyncResult> ExecuteAsync(
        string entityId,
        bool forceRefresh = false,
        string[] fieldsToRefresh = null,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var startTime = DateTime.UtcNow;

        try
        {
            _logger.LogInformation("Starting data sync for {EntityType} with ID {EntityId} using strategy {StrategyName}",
                EntityType, entityId, StrategyName);

            // Validate input
            if (string.IsNullOrWhiteSpace(entityId))
            {
                return DataSyncResult.Failure(StrategyName, EntityType, entityId,
                    "Entity ID cannot be null or empty", null);
            }

            // Retrieve the entity from the database
            var entity = await GetEntityAsync(entityId, cancellationToken);
            if (entity == null)
            {
                return DataSyncResult.EntityNotFound(StrategyName, EntityType, entityId);
            }

            _logger.LogDebug("Retrieved entity {EntityType} with ID {EntityId}", EntityType, entityId);

            // Capture field values before repopulation to track changes
            var fieldsBefore = GetDenormalizedFieldValues(entity);

            // Perform the denormalized field population
            await PopulateDenormalizedFieldsAsync(entity, fieldsToRefresh, cancellationToken);

            // Capture field values after repopulation
            var fieldsAfter = GetDenormalizedFieldValues(entity);

            // Determine what fields were actually changed
            var changedFields = GetChangedFields(fieldsBefore, fieldsAfter);

            // Save changes only if there were actual changes or if forced
            if (changedFields.Any() || forceRefresh)
            {
                var saveSuccess = await SaveEntityAsync(entity, cancellationToken);
                if (!saveSuccess)
                {
                    return DataSyncResult.Failure(StrategyName, EntityType, entityId,
                        "Failed to save entity after denormalized field population", null);
                }

                _logger.LogInformation(
                    "Successfully synchronized {EntityType} with ID {EntityId}. Updated {FieldCount} fields: {Fields}",
                    EntityType, entityId, changedFields.Count, string.Join(", ", changedFields));

                // Trigger cascade updates if cascade service is available and changes were made
                if (_cascadeUpdateService != null)
                {
                    try
                    {
                        _logger.LogDebug("Triggering cascade updates for {EntityType} with ID {EntityId}",
                            EntityType, entityId);

                        var cascadeResult = await _cascadeUpdateService.TriggerCascadeUpdatesAsync(
                            EntityType,
                            entityId,
                            CollectionName,
                            0, // Start from depth 0
                            null,
                            cancellationToken);

                        if (cascadeResult.Success && cascadeResult.AffectedEntities.Any())
                        {
                            _logger.LogInformation(
                                "Cascade updates completed for {EntityType} {EntityId}. Affected {Count} entities: {AffectedTypes}",
                                EntityType, entityId, cascadeResult.AffectedEntities.Count,
                                string.Join(", ", cascadeResult.AffectedEntities.GroupBy(e => e.EntityType)
                                    .Select(g => $"{g.Key}({g.Count()})")));

                            // Log detailed information about affected entities for monitoring "ripple effect"
                            var affectedByType = cascadeResult.AffectedEntities.GroupBy(e => e.EntityType);
                            foreach (var typeGroup in affectedByType)
                            {
                                var affectedIds = typeGroup.Select(e => e.EntityId).Take(10).ToList();
                                var idsToShow = typeGroup.Count() > 10
                                    ? $"{string.Join(", ", affectedIds)}... and {typeGroup.Count() - 10} more"
                                    : string.Join(", ", affectedIds);

                                _logger.LogInformation("🌊 Ripple effect: {Count} {EntityType} entities will be re-synchronized: [{EntityIds}]",
                                    typeGroup.Count(), typeGroup.Key, idsToShow);
                            }
                        }
                        else if (!string.IsNullOrEmpty(cascadeResult.StoppedReason))
                        {
                            _logger.LogDebug("Cascade updates stopped for {EntityType} {EntityId}: {Reason}",
                                EntityType, entityId, cascadeResult.StoppedReason);
                        }
                    }
                    catch (Exception cascadeEx)
                    {
                        _logger.LogError(cascadeEx,
                            "Error during cascade updates for {EntityType} with ID {EntityId}. Main sync completed successfully.",
                            EntityType, entityId);
                        // Don't fail the main sync operation if cascade updates fail
                    }
                }
            }
            else
            {
                _logger.LogDebug("No changes detected for {EntityType} with ID {EntityId}. Skipping save operation.",
                    EntityType, entityId);
            }

            stopwatch.Stop();

            var result = DataSyncResult.CreateSuccess(StrategyName, EntityType, entityId,
                changedFields.Count, changedFields);
            result.StartedAt = startTime;
            result.Duration = stopwatch.Elapsed;
            result.HasChanges = changedFields.Any();

            return result;
        }
        catch (Exception ex)
        {
            stopwatch.Stop();
            _logger.LogError(ex, "Error during data synchronization for {EntityType} with ID {EntityId}",
                EntityType, entityId);

            var errorResult = DataSyncResult.Failure(StrategyName, EntityType, entityId, ex.Message, ex);
            errorResult.StartedAt = startTime;
            errorResult.Duration = stopwatch.Elapsed;

            return errorResult;
        }
    }

    /// <summary>
    /// Retrieves an entity from the database by its ID
    /// </summary>
    /// <param name="entityId">The unique identifier of the entity</param>
    /// <param name="cancellationToken">Cancellation token for async operation</param>
    /// <returns>The entity if found, null otherwise</returns>
    protected virtual async Task<TEntity?> GetEntityAsync(string entityId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Use the centralized repository for entity operations
            // This ensures consistent database access patterns across all strategies
            _logger.LogDebug("Retrieving entity {EntityType} with ID {EntityId} from collection {CollectionName}",
                typeof(TEntity).Name, entityId, CollectionName);

            var entity = await _repository.GetEntityByIdAsync<TEntity>(entityId);

            if (entity == null)
            {
                _logger.LogWarning("Entity {EntityType} with ID {EntityId} not found in collection {CollectionName}",
                    typeof(TEntity).Name, entityId, CollectionName);
            }

            return entity;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving entity {EntityType} with ID {EntityId} from collection {CollectionName}",
                typeof(TEntity).Name, entityId, CollectionName);
            throw;
        }
    }

    /// <summary>
    /// Repopulates denormalized fields in the entity using the data population service
    /// </summary>
    /// <param name="entity">The entity to update</param>
    /// <param name="fieldsToRefresh">Optional specific fields to refresh</param>
    /// <param name="cancellationToken">Cancellation token for async operation</param>
    protected virtual async Task PopulateDenormalizedFieldsAsync(
        TEntity entity,
        string[] fieldsToRefresh = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Populating denormalized fields for {EntityType} with ID {EntityId}",
                typeof(TEntity).Name, entity.Id);

            if (fieldsToRefresh != null && fieldsToRefresh.Any())
            {
                _logger.LogDebug("Refreshing specific fields: {Fields}", string.Join(", ", fieldsToRefresh));
            }

            // Use the data population service to refresh denormalized fields
            await _dataPopulationService.PopulateDenormalizedFieldsAsyncGeneric(entity);

            _logger.LogDebug("Completed denormalized field population for {EntityType} with ID {EntityId}",
                typeof(TEntity).Name, entity.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error populating denormalized fields for {EntityType} with ID {EntityId}",
                typeof(TEntity).Name, entity.Id);
            throw;
        }
    }

    /// <summary>
    /// Saves the entity back to the database
    /// </summary>
    /// <param name="entity">The entity to save</param>
    /// <param name="cancellationToken">Cancellation token for async operation</param>
    /// <returns>True if save was successful, false otherwise</returns>
    protected virtual async Task<bool> SaveEntityAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Saving entity {EntityType} with ID {EntityId} to collection {CollectionName}",
                typeof(TEntity).Name, entity.Id, CollectionName);

            // Use the repository to save the updated entity
            var result = await _repository.UpdateEntityAsync(entity);

            if (result)
            {
                _logger.LogDebug("Successfully saved entity {EntityType} with ID {EntityId}",
                    typeof(TEntity).Name, entity.Id);
            }
            else
            {
                _logger.LogWarning("Failed to save entity {EntityType} with ID {EntityId}",
                    typeof(TEntity).Name, entity.Id);
            }

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving entity {EntityType} with ID {EntityId}",
                typeof(TEntity).Name, entity.Id);
            return false;
        }
    }

    /// <summary>
    /// Gets the current values of all denormalized fields in the entity
    /// </summary>
    /// <param name="entity">The entity to inspect</param>
    /// <returns>Dictionary of field names and their current values</returns>
    private Dictionary<string, object?> GetDenormalizedFieldValues(TEntity entity)
    {
        var fieldValues = new Dictionary<string, object?>();
        var entityType = typeof(TEntity);

        foreach (var property in entityType.GetProperties(
            System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance))
        {
            var hasDenormalizedField = property.GetCustomAttribute<DenormalizedFieldAttribute>() != null;
            var hasDenormalizedCollection = property.GetCustomAttribute<DenormalizedCollectionAttribute>() != null;

            if (!hasDenormalizedField && !hasDenormalizedCollection)
                continue;

            try
            {
                var currentValue = property.GetValue(entity);
                fieldValues[property.Name] = currentValue;
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error getting value for denormalized field {FieldName} on {EntityType}",
                    property.Name, entityType.Name);
            }
        }

        return fieldValues;
    }

    /// <summary>
    /// Determines which fields have changed between before and after states
    /// </summary>
    /// <param name="before">Field values before update</param>
    /// <param name="after">Field values after update</param>
    /// <returns>List of field names that have changed</returns>
    private List<string> GetChangedFields(
        Dictionary<string, object?> before,
        Dictionary<string, object?> after)
    {
        var changedFields = new List<string>();

        foreach (var afterField in after)
        {
            var fieldName = afterField.Key;
            var afterValue = afterField.Value;

            if (!before.TryGetValue(fieldName, out var beforeValue))
            {
                // Field was added
                if (afterValue != null)
                    changedFields.Add(fieldName);
                continue;
            }

            if (System.Text.Json.JsonSerializer.Serialize(beforeValue) != System.Text.Json.JsonSerializer.Serialize(afterValue))
            {
                // Field value changed
                changedFields.Add(fieldName);
            }
        }

        return changedFields;
    }
}
