using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.IO;
using TorroZo.Common.Restme;
using TorroZo.Data.Repositories.Restme;
using TorroZo.Data.Repositories.Inventory;
using TorroZo.Common.Inventory;
using TorroZo.Data.Repositories.ProductAttributes;
using TorroZo.Services.Restme;

namespace TorroZo.Services.DataSync.Core;

/// <summary>
/// Abstract (template method) strategy for data synchronization operations
/// </summary>
/// <typeparam name="TEntity">The entity type this strategy handles</typeparam>
public abstract class BaseDataSyncStrategy<TEntity> : IDataSyncStrategy<TEntity>, IDataSyncStrategy
    where TEntity : BaseEntity
{
    protected readonly ILogger _logger;
    protected readonly DataPopulationService _dataPopulationService;
    protected readonly DataPopulationRepository _repository;
    protected readonly CascadeUpdateService? _cascadeUpdateService;

    /// <summary>
    /// Gets the unique name of this strategy
    /// </summary>
    public abstract string StrategyName { get; }

    /// <summary>
    /// Gets the entity type this strategy handles
    /// </summary>
    public abstract string EntityType { get; }

    /// <summary>
    /// Gets the MongoDB collection name for this entity type
    /// </summary>
    public abstract string CollectionName { get; }

    /// <summary>
    /// Initializes a new instance of the BaseDataSyncStrategy class
    /// </summary>
    protected BaseDataSyncStrategy(ILogger logger, DataPopulationService dataPopulationService, DataPopulationRepository repository)
    {
        _logger = logger;
        _dataPopulationService = dataPopulationService;
        _repository = repository;
    }

    /// <summary>
    /// Initializes a new instance of the BaseDataSyncStrategy class with cascade update service
    /// </summary>
    protected BaseDataSyncStrategy(ILogger logger, 
        DataPopulationService dataPopulationService, 
        DataPopulationRepository repository,
        CascadeUpdateService cascadeUpdateService)
    {
        _logger = logger;
        _dataPopulationService = dataPopulationService;
        _repository = repository;
        _cascadeUpdateService = cascadeUpdateService;
    }

    /// <summary>
    /// Gets the priority of this strategy (default implementation returns 100)
    /// </summary>
    public virtual int Priority => 100;

    /// <summary>
    /// Gets whether this strategy is enabled (default implementation returns true)
    /// </summary>
    public virtual bool IsEnabled => true;

    /// <summary>
    /// Determines if this strategy can handle the specified entity type
    /// </summary>
    /// <param name="entityType">The entity type to check</param>
    /// <returns>True if this strategy can handle the entity type, false otherwise</returns>
    public virtual bool CanHandle(string entityType)
    {
        if (!IsEnabled)
        {
            _logger.LogDebug("Strategy {StrategyName} is disabled", StrategyName);
            return false;
        }

        // First check if the passed entity type matches our configured entity type
        if (!string.IsNullOrEmpty(entityType) && string.Equals(entityType, EntityType, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Executes the data synchronization operation for the specified entity
    /// </summary>
    /// <param name="entityId">The ID of the entity to synchronize</param>
    /// <param name="forceRefresh">Whether to force a complete refresh regardless of change detection</param>
    /// <param name="fieldsToRefresh">Optional array of specific fields to refresh</param>
    /// <param name="cancellationToken">Cancellation token for async operations</param>
    /// <returns>A task containing the synchronization result</returns>
    public async Task<DataSyncResult> ExecuteAsync(
        string entityId, 
        bool forceRefresh = false, 
        string[]? fieldsToRefresh = null, 
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        var startTime = DateTime.UtcNow;

        try
        {
            _logger.LogInformation("Starting data sync for {EntityType} with ID {EntityId} using strategy {StrategyName}", 
                EntityType, entityId, StrategyName);

            // Validate input
            if (string.IsNullOrWhiteSpace(entityId))
            {
                return DataSyncResult.Failure(StrategyName, EntityType, entityId, 
                    "Entity ID cannot be null or empty");
            }

            // Get the entity
            var entity = await GetEntityAsync(entityId, cancellationToken);
            if (entity == null)
            {
                return DataSyncResult.EntityNotFound(StrategyName, EntityType, entityId);
            }

            _logger.LogDebug("Retrieved entity {EntityType} with ID {EntityId}", EntityType, entityId);

            // Capture denormalized field values before population
            var fieldsBefore = GetDenormalizedFieldValues(entity);

            // Populate denormalized fields
            await PopulateDenormalizedFieldsAsync(entity, fieldsToRefresh, cancellationToken);

            // Capture denormalized field values after population
            var fieldsAfter = GetDenormalizedFieldValues(entity);
            var changedFields = GetChangedFields(fieldsBefore, fieldsAfter);

            // Save if changes were made or force refresh was requested
            if (changedFields.Any() || forceRefresh)
            {
                var saveSuccess = await SaveEntityAsync(entity, cancellationToken);
                if (!saveSuccess)
                {
                    return DataSyncResult.Failure(StrategyName, EntityType, entityId, 
                        "Failed to save entity after denormalized field population");
                }

                _logger.LogInformation("Successfully synchronized {EntityType} with ID {EntityId}. Updated {FieldCount} fields: {Fields}", 
                    EntityType, entityId, changedFields.Count, string.Join(", ", changedFields));

                // Trigger cascade updates if enabled and changes were made
                if (_cascadeUpdateService != null)
                {
                    try
                    {
                        _logger.LogDebug("Triggering cascade updates for {EntityType} with ID {EntityId}", EntityType, entityId);
                        
                        var cascadeResult = await _cascadeUpdateService.TriggerCascadeUpdatesAsync(
                            EntityType, entityId, CollectionName, 0, null, cancellationToken);

                        if (cascadeResult.Success && cascadeResult.AffectedEntities.Any())
                        {
                            _logger.LogInformation("Cascade updates completed for {EntityType} {EntityId}. Affected {Count} entities: {AffectedTypes}", 
                                EntityType, entityId, cascadeResult.AffectedEntities.Count, 
                                string.Join(", ", cascadeResult.AffectedEntities.GroupBy(e => e.EntityType).Select(g => $"{g.Key}({g.Count()})")));
                            
                            // Log detailed information about the ripple effect
                            foreach (var entityGroup in cascadeResult.AffectedEntities.GroupBy(e => e.EntityType))
                            {
                                var entityIds = entityGroup.Select(e => e.EntityId).Take(10).ToList(); // Limit to first 10 for readability
                                var entityIdSummary = entityGroup.Count() > 10 
                                    ? $"{string.Join(", ", entityIds)}... and {entityGroup.Count() - 10} more"
                                    : string.Join(", ", entityIds);
                                    
                                _logger.LogInformation("🌊 Ripple effect: {Count} {EntityType} entities will be re-synchronized: [{EntityIds}]", 
                                    entityGroup.Count(), entityGroup.Key, entityIdSummary);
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
                        _logger.LogError(cascadeEx, "Error during cascade updates for {EntityType} with ID {EntityId}. Main sync completed successfully.", 
                            EntityType, entityId);
                        // Don't fail the main sync operation due to cascade update errors
                    }
                }
            }
            else
            {
                _logger.LogDebug("No changes detected for {EntityType} with ID {EntityId}. Skipping save operation.", 
                    EntityType, entityId);
            }

            stopwatch.Stop();

            var result = DataSyncResult.CreateSuccess(StrategyName, EntityType, entityId, changedFields.Count, changedFields);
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
    /// Retrieves the entity from MongoDB for data synchronization
    /// </summary>
    /// <param name="entityId">The entity ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The entity or null if not found</returns>
    protected virtual async Task<TEntity?> GetEntityAsync(string entityId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Retrieving entity {EntityType} with ID {EntityId} from collection {CollectionName}", 
                typeof(TEntity).Name, entityId, CollectionName);

            // Use the generic repository method to get the entity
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
    /// Populates denormalized fields for the entity
    /// This method can be overridden by derived classes for entity-specific logic
    /// </summary>
    /// <param name="entity">The entity to populate</param>
    /// <param name="fieldsToRefresh">Optional array of specific fields to refresh</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>A task representing the population operation</returns>
    protected virtual async Task PopulateDenormalizedFieldsAsync(TEntity entity, 
        string[]? fieldsToRefresh = null, 
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Populating denormalized fields for {EntityType} with ID {EntityId}", 
                typeof(TEntity).Name, entity.Id);

            if (fieldsToRefresh != null && fieldsToRefresh.Length > 0)
            {
                _logger.LogDebug("Refreshing specific fields: {Fields}", string.Join(", ", fieldsToRefresh));
            }

            // Use the generic data population service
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
    /// Saves the entity back to MongoDB after denormalization
    /// </summary>
    /// <param name="entity">The entity to save</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if save was successful, false otherwise</returns>
    protected virtual async Task<bool> SaveEntityAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Saving entity {EntityType} with ID {EntityId} to collection {CollectionName}", 
                typeof(TEntity).Name, entity.Id, CollectionName);

            // Use the generic repository method to save the entity
            var success = await _repository.UpdateEntityAsync<TEntity>(entity);

            if (success)
            {
                _logger.LogDebug("Successfully saved entity {EntityType} with ID {EntityId}", 
                    typeof(TEntity).Name, entity.Id);
            }
            else
            {
                _logger.LogWarning("Failed to save entity {EntityType} with ID {EntityId}", 
                    typeof(TEntity).Name, entity.Id);
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving entity {EntityType} with ID {EntityId}", 
                typeof(TEntity).Name, entity.Id);
            return false;
        }
    }

    /// <summary>
    /// Gets the current values of denormalized fields for comparison
    /// </summary>
    /// <param name="entity">The entity to get field values from</param>
    /// <returns>Dictionary of field name to value</returns>
    private Dictionary<string, object?> GetDenormalizedFieldValues(TEntity entity)
    {
        var fieldValues = new Dictionary<string, object?>();
        var entityType = typeof(TEntity);
        
        // Get all properties with DenormalizedField or DenormalizedCollection attributes
        var properties = entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        
        foreach (var property in properties)
        {
            var denormalizedFieldAttr = property.GetCustomAttribute<DenormalizedFieldAttribute>();
            var denormalizedCollectionAttr = property.GetCustomAttribute<DenormalizedCollectionAttribute>();
            
            // Include both DenormalizedField (that's not a key) and DenormalizedCollection properties
            var isDenormalizedField = denormalizedFieldAttr != null && !denormalizedFieldAttr.IsDenormalizedKey;
            var isDenormalizedCollection = denormalizedCollectionAttr != null;
            
            if (isDenormalizedField || isDenormalizedCollection)
            {
                try
                {
                    var value = property.GetValue(entity);
                    fieldValues[property.Name] = value;
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error getting value for denormalized field {FieldName} on {EntityType}", 
                        property.Name, entityType.Name);
                }
            }
        }
        
        return fieldValues;
    }

    /// <summary>
    /// Compares field values before and after denormalization to detect changes
    /// </summary>
    /// <param name="before">Field values before denormalization</param>
    /// <param name="after">Field values after denormalization</param>
    /// <returns>List of field names that changed</returns>
    private List<string> GetChangedFields(
        Dictionary<string, object?> before, 
        Dictionary<string, object?> after)
    {
        var changedFields = new List<string>();
        
        // Compare all fields present in the 'after' dictionary
        foreach (var fieldAfter in after)
        {
            var fieldName = fieldAfter.Key;
            var valueAfter = fieldAfter.Value;
            
            // Check if field existed before and if value changed
            if (!before.TryGetValue(fieldName, out var valueBefore))
            {
                // Field is new (shouldn't happen in normal denormalization, but handle it)
                if (valueAfter != null)
                {
                    changedFields.Add(fieldName);
                }
            }
            else if (System.Text.Json.JsonSerializer.Serialize(valueBefore) != System.Text.Json.JsonSerializer.Serialize(valueAfter))
            {
                // Field value changed
                changedFields.Add(fieldName);
            }
        }
        
        return changedFields;
    }
}
