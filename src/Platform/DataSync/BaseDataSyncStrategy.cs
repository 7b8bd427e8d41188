using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using TorroZo.Data;
using TorroZo.Data.Platform.Restme;
using TorroZo.Services.Platform.DataSync.Core;
using TorroZo.Services.Platform.Restme;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Platform.DataSync;

/// <summary>
/// Base implementation for data synchronization strategies that provides common functionality
/// for populating denormalized fields on entities
/// </summary>
/// <typeparam name="TEntity">The entity type this strategy handles</typeparam>
/// <typeparam name="T">The database center type</typeparam>
public abstract class BaseDataSyncStrategy<TEntity, T> : IDataSyncStrategy<TEntity>
    where TEntity : BaseEntity
    where T : DbCentre
{
    protected readonly ILogger _logger;
    protected readonly DataPopulationService<T> _dataPopulationService;
    protected readonly DataPopulationRepository<T> _repository;
    protected readonly CascadeUpdateService<T>? _cascadeUpdateService;

    /// <summary>
    /// Name of this synchronization strategy
    /// </summary>
    public abstract string StrategyName { get; }

    /// <summary>
    /// Entity type this strategy handles
    /// </summary>
    public abstract string EntityType { get; }

    /// <summary>
    /// Collection name for the entity type
    /// </summary>
    public abstract string CollectionName { get; }

    /// <summary>
    /// Initializes a new instance of the BaseDataSyncStrategy class
    /// </summary>
    /// <param name="logger">Logger instance</param>
    /// <param name="dataPopulationService">Service for populating denormalized fields</param>
    /// <param name="repository">Repository for entity-related database operations</param>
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
    /// Initializes a new instance of the BaseDataSyncStrategy class with cascade update support
    /// </summary>
    /// <param name="logger">Logger instance</param>
    /// <param name="dataPopulationService">Service for populating denormalized fields</param>
    /// <param name="repository">Repository for entity-related database operations</param>
    /// <param name="cascadeUpdateService">Service for triggering cascade updates to dependent entities</param>
    protected BaseDataSyncStrategy(
        ILogger logger,
        DataPopulationService<T> dataPopulationService,
        DataPopulationRepository<T> repository,
        CascadeUpdateService<T> cascadeUpdateService) : this(logger, dataPopulationService, repository)
    {
        _cascadeUpdateService = cascadeUpdateService;
    }

    /// <summary>
    /// Gets the priority of this strategy (higher values execute first)
    /// Should be overridden by derived classes to set proper priority
    /// </summary>
    public virtual int Priority => 100;

    /// <summary>
    /// Indicates whether this strategy is currently enabled
    /// Should be overridden by derived classes for feature flags
    /// </summary>
    public virtual bool IsEnabled => true;

    /// <summary>
    /// Determines whether this strategy can handle the specified entity type
    /// </summary>
    /// <param name="entityType">Entity type name to check</param>
    /// <returns>True if this strategy can handle the entity type, false otherwise</returns>
    public virtual bool CanHandle(string entityType)
    {
        if (!IsEnabled)
        {
            _logger.LogDebug("Strategy {StrategyName} is disabled", StrategyName);
            return false;
        }

        return !string.IsNullOrEmpty(entityType) &&
               string.Equals(entityType, EntityType, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Executes data synchronization for the specified entity
    /// </summary>
    /// <param name="entityId">ID of the entity to synchronize</param>
    /// <param name="forceRefresh">If true, saves the entity even when no denormalized fields changed</param>
    /// <param name="fieldsToRefresh">Specific fields to refresh, or null to refresh all denormalized fields</param>
    /// <param name="cancellationToken">Cancellation token for async operations</param>
    /// <returns>Result of the synchronization operation</returns>
    public async Task<DataSyncResult> ExecuteAsync(
        string entityId,
        bool forceRefresh = false,
        string[]? fieldsToRefresh = null,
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
                return DataSyncResult.Failure(StrategyName, EntityType, entityId, "Entity ID cannot be null or empty");
            }

            // Get the entity
            var entity = await GetEntityAsync(entityId, cancellationToken);
            if (entity == null)
            {
                return DataSyncResult.EntityNotFound(StrategyName, EntityType, entityId);
            }

            _logger.LogDebug("Retrieved entity {EntityType} with ID {EntityId}", EntityType, entityId);

            // Get current values of denormalized fields before population
            var fieldsBefore = GetDenormalizedFieldValues(entity);
            
            // Populate denormalized fields
            await PopulateDenormalizedFieldsAsync(entity, fieldsToRefresh, cancellationToken);

            // Get values after population to determine what changed
            var fieldsAfter = GetDenormalizedFieldValues(entity);
            var changedFields = GetChangedFields(fieldsBefore, fieldsAfter);

            // Only save if there are changes or forced refresh is requested
            if (changedFields.Any() || forceRefresh)
            {
                // Save the entity with updated denormalized fields
                var saveSuccess = await SaveEntityAsync(entity, cancellationToken);
                if (!saveSuccess)
                {
                    return DataSyncResult.Failure(StrategyName, EntityType, entityId, 
                        "Failed to save entity after denormalized field population");
                }

                _logger.LogInformation(
                    "Successfully synchronized {EntityType} with ID {EntityId}. Updated {FieldCount} fields: {Fields}",
                    EntityType, entityId, changedFields.Count, string.Join(", ", changedFields));

                // Trigger cascade updates if the service is configured
                if (_cascadeUpdateService != null)
                {
                    try
                    {
                        _logger.LogDebug("Triggering cascade updates for {EntityType} with ID {EntityId}", EntityType, entityId);
                        
                        var cascadeResult = await _cascadeUpdateService.TriggerCascadeUpdatesAsync(
                            EntityType,
                            entityId, 
                            CollectionName,
                            cascadeLevel: 0,
                            parentUpdateId: null,
                            cancellationToken);

                        if (cascadeResult.Success && cascadeResult.AffectedEntities.Any())
                        {
                            _logger.LogInformation(
                                "Cascade updates completed for {EntityType} {EntityId}. Affected {Count} entities: {AffectedTypes}",
                                EntityType, entityId, 
                                cascadeResult.AffectedEntities.Count,
                                string.Join(", ", cascadeResult.AffectedEntities.GroupBy(e => e.EntityType)
                                    .Select(g => $"{g.Key}({g.Count()})")));
                                    
                            // Enhanced ripple logging for better monitoring
                            foreach (var entityGroup in cascadeResult.AffectedEntities.GroupBy(e => e.EntityType))
                            {
                                var entityIds = entityGroup.Select(e => e.EntityId).Take(10).ToList();
                                var entityIdList = entityGroup.Count() > 10 ? $"{string.Join(", ", entityIds)}... and {entityGroup.Count() - 10} more" : string.Join(", ", entityIds);
                                
                                _logger.LogInformation("🌊 Ripple effect: {Count} {EntityType} entities will be re-synchronized: [{EntityIds}]",
                                    entityGroup.Count(), entityGroup.Key, entityIdList);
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
                        // Log cascade error but don't fail the main sync operation
                        _logger.LogError(cascadeEx, 
                            "Error during cascade updates for {EntityType} with ID {EntityId}. Main sync completed successfully.",
                            EntityType, entityId);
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
            
            var result = DataSyncResult.Failure(StrategyName, EntityType, entityId, ex.Message, ex);
            result.StartedAt = startTime;
            result.Duration = stopwatch.Elapsed;
            
            return result;
        }
    }

    /// <summary>
    /// Retrieves the entity by ID from the database
    /// </summary>
    /// <param name="entityId">ID of the entity to retrieve</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>The entity if found, null otherwise</returns>
    protected virtual async Task<TEntity?> GetEntityAsync(string entityId, CancellationToken cancellationToken = default)
    {
        try
        {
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
    /// Populates denormalized fields on the entity using the DataPopulationService
    /// </summary>
    /// <param name="entity">Entity to populate fields for</param>
    /// <param name="fieldsToRefresh">Specific fields to refresh, or null for all denormalized fields</param>
    /// <param name="cancellationToken">Cancellation token</param>
    protected virtual async Task PopulateDenormalizedFieldsAsync(
        TEntity entity,
        string[]? fieldsToRefresh = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug(
                "Populating denormalized fields for {EntityType} with ID {EntityId}",
                typeof(TEntity).Name, entity.Id);

            // Log specific fields if provided
            if (fieldsToRefresh != null && fieldsToRefresh.Length > 0)
            {
                _logger.LogDebug("Refreshing specific fields: {Fields}", string.Join(", ", fieldsToRefresh));
            }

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
    /// Saves the entity to the database using UpdateEntityAsync
    /// </summary>
    /// <param name="entity">Entity to save</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if the save was successful, false otherwise</returns>
    protected virtual async Task<bool> SaveEntityAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Saving entity {EntityType} with ID {EntityId} to collection {CollectionName}", 
                typeof(TEntity).Name, entity.Id, CollectionName);
            
            var success = await _repository.UpdateEntityAsync(entity);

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
    /// Gets the current values of all denormalized fields on the entity
    /// </summary>
    /// <param name="entity">Entity to inspect</param>
    /// <returns>Dictionary of field names and their current values</returns>
    private Dictionary<string, object?> GetDenormalizedFieldValues(TEntity entity)
    {
        var fieldValues = new Dictionary<string, object?>();
        
        // Use reflection to find properties with DenormalizedField or DenormalizedCollection attributes
        var entityType = typeof(TEntity);
        var properties = entityType.GetProperties(BindingFlags.Instance | BindingFlags.Public);
        
        foreach (var property in properties)
        {
            // Check if property has DenormalizedField or DenormalizedCollection attribute
            var denormalizedFieldAttr = property.GetCustomAttribute<DenormalizedFieldAttribute>();
            var denormalizedCollectionAttr = property.GetCustomAttribute<DenormalizedCollectionAttribute>();
            
            if (denormalizedFieldAttr != null || denormalizedCollectionAttr != null)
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
    /// Determines which fields have changed by comparing before and after values
    /// </summary>
    /// <param name="before">Field values before population</param>
    /// <param name="after">Field values after population</param>
    /// <returns>List of field names that changed</returns>
    private List<string> GetChangedFields(Dictionary<string, object?> before, Dictionary<string, object?> after)
    {
        var changedFields = new List<string>();
        
        foreach (var kvp in after)
        {
            var fieldName = kvp.Key;
            var afterValue = kvp.Value;
            
            if (!before.TryGetValue(fieldName, out var beforeValue))
            {
                // Field didn't exist before, it's new
                if (afterValue != null)
                {
                    changedFields.Add(fieldName);
                }
                continue;
            }
            
            // Compare values, handling nulls
            if (System.Text.Json.JsonSerializer.Serialize(beforeValue) != System.Text.Json.JsonSerializer.Serialize(afterValue))
            {
                changedFields.Add(fieldName);
            }
        }
        
        return changedFields;
    }
}
