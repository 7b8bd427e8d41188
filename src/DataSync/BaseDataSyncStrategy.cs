/*
 * Refreshes the denormalized fields of one stored entity and reports what changed. ExecuteAsync
 * loads the entity through the repository and snapshots every property marked DenormalizedField or
 * DenormalizedCollection. It then has DataPopulationService repopulate the entity, takes a second
 * snapshot and compares the two through JSON serialization. It saves only when something changed
 * or a refresh is forced, and after a successful save it can ask CascadeUpdateService to propagate
 * the update. Subclasses supply the names and may override Priority, IsEnabled and the load,
 * populate and save hooks.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using TorroZo.Data.Repositories.Restme;
using TorroZo.Services.DataSync.Core;
using TorroZo.Services.Restme;

namespace TorroZo.Services.DataSync;

/// <summary>
/// Base class for entity-specific synchronization strategies
/// Provides common functionality for refreshing denormalized fields on individual entities
/// </summary>
public abstract class BaseDataSyncStrategy<TEntity> : IDataSyncStrategy<TEntity>, IDataSyncStrategy
    where TEntity : BaseEntity
{
    protected readonly ILogger _logger;

    /// <summary>
    /// Filled in by the constructors and used only by PopulateDenormalizedFieldsAsync to recompute
    /// the denormalized values on the loaded entity.
    /// </summary>
    protected readonly DataPopulationService _dataPopulationService;

    /// <summary>
    /// Used both to load the entity in GetEntityAsync and to write it back in SaveEntityAsync.
    /// </summary>
    protected readonly DataPopulationRepository _repository;

    /// <summary>
    /// Stays null when the three-argument constructor is used, and ExecuteAsync then skips the
    /// cascade step entirely.
    /// </summary>
    protected readonly CascadeUpdateService? _cascadeUpdateService;

    /// <summary>
    /// Name of the strategy (e.g., "MongoDB", "Redis", "Elasticsearch")
    /// </summary>
    public abstract string StrategyName { get; }

    /// <summary>
    /// Entity type this strategy handles (e.g., "EventRegistration", "Order")
    /// </summary>
    public abstract string EntityType { get; }

    /// <summary>
    /// MongoDB collection name for this entity type
    /// </summary>
    public abstract string CollectionName { get; }

    protected BaseDataSyncStrategy(
        ILogger logger,
        DataPopulationService dataPopulationService,
        DataPopulationRepository repository)
    {
        _logger = logger;
        _dataPopulationService = dataPopulationService;
        _repository = repository;
    }

    /// <summary>
    /// Chains to the three-argument constructor so the shared fields are set before the cascade
    /// service is stored.
    /// </summary>
    protected BaseDataSyncStrategy(
        ILogger logger,
        DataPopulationService dataPopulationService,
        DataPopulationRepository repository,
        CascadeUpdateService cascadeUpdateService) : this(logger, dataPopulationService, repository)
    {
        _cascadeUpdateService = cascadeUpdateService;
    }

    /// <summary>
    /// Priority of this strategy (lower numbers execute first)
    /// Subclasses can override to set custom priority
    /// </summary>
    public virtual int Priority => 100;

    /// <summary>
    /// Whether this strategy is currently enabled
    /// Subclasses can override to disable based on configuration or health checks
    /// </summary>
    public virtual bool IsEnabled => true;

    /// <summary>
    /// Determines if this strategy can handle the specified entity type
    /// </summary>
    /// <param name="entityType">The entity type to check</param>
    /// <returns>True if this strategy can handle the entity type</returns>
    public virtual bool CanHandle(string entityType)
    {
        // Checked before the type comparison, so a disabled strategy refuses every entity type and
        // logs this at debug level on each call.
        if (!IsEnabled)
        {
            _logger.LogDebug("Strategy {StrategyName} is disabled", StrategyName);
            return false;
        }

        if (string.IsNullOrEmpty(entityType))
            return false;

        // Case-insensitive, so "order" matches an EntityType of "Order".
        return string.Equals(entityType, EntityType, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Executes data synchronization for a specific entity
    /// </summary>
    /// <param name="entityId">The ID of the entity to synchronize</param>
    /// <param name="forceRefresh">Whether to force refresh even if no changes detected</param>
    /// <param name="fieldsToRefresh">Specific fields to refresh (empty for all denormalized fields)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result of the synchronization operation</returns>
    public async Task<DataSyncResult> ExecuteAsync(
        string entityId,
        bool forceRefresh = false,
        string[]? fieldsToRefresh = null,
        CancellationToken cancellationToken = default)
    {
        // The stopwatch supplies Duration and startTime supplies StartedAt on both the success
        // path and the exception path. The early returns below do not set either value here.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        var startTime = DateTime.UtcNow;

        try
        {
            _logger.LogInformation(
                "Starting data sync for {EntityType} with ID {EntityId} using strategy {StrategyName}",
                EntityType, entityId, StrategyName);

            // Validate input
            if (string.IsNullOrWhiteSpace(entityId))
            {
                // Whitespace-only ids are rejected as well, before any repository call is made.
                return DataSyncResult.Failure(
                    StrategyName, 
                    EntityType, 
                    entityId, 
                    "Entity ID cannot be null or empty");
            }

            // Retrieve the entity
            var entity = await GetEntityAsync(entityId, cancellationToken);
            if (entity == null)
            {
                // A missing entity is reported as its own result kind rather than as an exception
                // or a generic failure.
                return DataSyncResult.EntityNotFound(StrategyName, EntityType, entityId);
            }

            _logger.LogDebug("Retrieved entity {EntityType} with ID {EntityId}", EntityType, entityId);

            // Track original values for change detection
            var originalValues = GetDenormalizedFieldValues(entity);

            // Populate denormalized fields
            await PopulateDenormalizedFieldsAsync(entity, fieldsToRefresh, cancellationToken);

            // Check for changes
            var newValues = GetDenormalizedFieldValues(entity);
            // originalValues was captured before population changed this same instance. The
            // difference between the two snapshots is therefore exactly what
            // PopulateDenormalizedFieldsAsync altered.
            var changedFields = GetChangedFields(originalValues, newValues);

            // Save if there are changes or refresh is forced
            if (changedFields.Any() || forceRefresh)
            {
                // With forceRefresh the entity is saved even when changedFields is empty. In that
                // case HasChanges is still false in the result.
                var saveResult = await SaveEntityAsync(entity, cancellationToken);
                // False comes either from the repository update or from an exception caught inside
                // SaveEntityAsync. No cascade is attempted after a failed save.
                if (!saveResult)
                {
                    return DataSyncResult.Failure(
                        StrategyName, 
                        EntityType, 
                        entityId, 
                        "Failed to save entity after denormalized field population");
                }

                _logger.LogInformation(
                    "Successfully synchronized {EntityType} with ID {EntityId}. Updated {FieldCount} fields: {Fields}",
                    EntityType, entityId, changedFields.Count, string.Join(", ", changedFields));

                // Trigger cascade updates to propagate changes to related entities
                if (_cascadeUpdateService != null)
                {
                    try
                    {
                        _logger.LogDebug("Triggering cascade updates for {EntityType} with ID {EntityId}", EntityType, entityId);
                        
                        // Runs only after a successful save, as the root of a cascade: depth 0 and
                        // no visited set. The source collection is this strategy's CollectionName.
                        var cascadeUpdateResult = await _cascadeUpdateService.TriggerCascadeUpdatesAsync(
                            updatedEntityType: EntityType,
                            updatedEntityId: entityId,
                            sourceCollectionName: CollectionName,
                            cascadeDepth: 0,
                            visitedEntities: null,
                            cancellationToken: cancellationToken);

                        // A successful cascade with no affected entities logs nothing. The else
                        // branch logs only when a StoppedReason is present.
                        if (cascadeUpdateResult.Success && cascadeUpdateResult.AffectedEntities.Any())
                        {
                            _logger.LogInformation(
                                "Cascade updates completed for {EntityType} {EntityId}. " +
                                "Affected {Count} entities: {AffectedTypes}",
                                EntityType, entityId, 
                                cascadeUpdateResult.AffectedEntities.Count,
                                string.Join(", ", cascadeUpdateResult.AffectedEntities
                                    .GroupBy(e => e.EntityType)
                                    .Select(g => $"{g.Key}({g.Count()})")));

                            // Group affected entities by type for detailed logging
                            var groupedEntities = cascadeUpdateResult.AffectedEntities
                                .GroupBy(e => e.EntityType);

                            foreach (var group in groupedEntities)
                            {
                                // Caps the logged ids per type at ten. For example, 13 affected
                                // Order entities log the first 10 ids followed by "... and 3
                                // more".
                                var entityIds = group.Select(e => e.EntityId).Take(10).ToList(); // Limit to first 10 IDs
                                var entityIdDisplay = group.Count() > 10 
                                    ? $"{string.Join(", ", entityIds)}... and {group.Count() - 10} more"
                                    : string.Join(", ", entityIds);

                                _logger.LogInformation(
                                    "🌊 Ripple effect: {Count} {EntityType} entities will be re-synchronized: [{EntityIds}]",
                                    group.Count(), group.Key, entityIdDisplay);
                            }
                        }
                        else if (!string.IsNullOrEmpty(cascadeUpdateResult.StoppedReason))
                        {
                            _logger.LogDebug("Cascade updates stopped for {EntityType} {EntityId}: {Reason}",
                                EntityType, entityId, cascadeUpdateResult.StoppedReason);
                        }
                    }
                    catch (Exception cascadeEx)
                    {
                        // Any cascade exception is logged and swallowed, so the method still
                        // returns a success result for the main sync.
                        _logger.LogError(cascadeEx, 
                            "Error during cascade updates for {EntityType} with ID {EntityId}. Main sync completed successfully.",
                            EntityType, entityId);
                        // Don't fail the main sync operation - cascade updates are supplementary
                    }
                }
            }
            else
            {
                // No save and no cascade happen on this path. The result below still reports
                // success with zero changed fields.
                _logger.LogDebug("No changes detected for {EntityType} with ID {EntityId}. Skipping save operation.", 
                    EntityType, entityId);
            }

            stopwatch.Stop();
            // The change count and HasChanges reflect the snapshot difference, not whether a save
            // took place.
            var result = DataSyncResult.CreateSuccess(StrategyName, EntityType, entityId, changedFields.Count, changedFields);
            result.StartedAt = startTime;
            result.Duration = stopwatch.Elapsed;
            result.HasChanges = changedFields.Any();

            return result;
        }
        catch (Exception ex)
        {
            // Reached by exceptions rethrown from GetEntityAsync or
            // PopulateDenormalizedFieldsAsync, including cancellation. Each becomes a failure
            // result that carries the exception and its message.
            stopwatch.Stop();
            _logger.LogError(ex, 
                "Error during data synchronization for {EntityType} with ID {EntityId}", 
                EntityType, entityId);

            var errorResult = DataSyncResult.Failure(StrategyName, EntityType, entityId, ex.Message, ex);
            errorResult.StartedAt = startTime;
            errorResult.Duration = stopwatch.Elapsed;

            return errorResult;
        }
    }

    /// <summary>
    /// Retrieves the entity by ID from the data store
    /// </summary>
    protected virtual async Task<TEntity?> GetEntityAsync(string entityId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Retrieving entity {EntityType} with ID {EntityId} from collection {CollectionName}", 
                typeof(TEntity).Name, entityId, CollectionName);

            // CollectionName appears only in the log messages. The lookup itself receives just
            // TEntity and the id.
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
            _logger.LogError(ex, 
                "Error retrieving entity {EntityType} with ID {EntityId} from collection {CollectionName}", 
                typeof(TEntity).Name, entityId, CollectionName);
            // Rethrown after logging so that ExecuteAsync's catch turns the error into a failure
            // result.
            throw;
        }
    }

    /// <summary>
    /// Populates denormalized fields on the entity using the DataPopulationService
    /// </summary>
    protected virtual async Task PopulateDenormalizedFieldsAsync(
        TEntity entity, 
        string[]? fieldsToRefresh = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Populating denormalized fields for {EntityType} with ID {EntityId}", 
                typeof(TEntity).Name, entity.Id);

            // In this base implementation fieldsToRefresh only changes what is logged. The call
            // below repopulates every denormalized field regardless.
            if (fieldsToRefresh != null && fieldsToRefresh.Length > 0)
            {
                _logger.LogDebug("Refreshing specific fields: {Fields}", string.Join(", ", fieldsToRefresh));
            }

            // Use the generic method that populates all denormalized fields
            await _dataPopulationService.PopulateDenormalizedFieldsAsyncGeneric<TEntity>(entity);

            _logger.LogDebug("Completed denormalized field population for {EntityType} with ID {EntityId}", 
                typeof(TEntity).Name, entity.Id);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, 
                "Error populating denormalized fields for {EntityType} with ID {EntityId}", 
                typeof(TEntity).Name, entity.Id);
            // Rethrown after logging, which lets ExecuteAsync report the exception in its failure
            // result.
            throw;
        }
    }

    /// <summary>
    /// Saves the entity back to the data store
    /// </summary>
    protected virtual async Task<bool> SaveEntityAsync(TEntity entity, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Saving entity {EntityType} with ID {EntityId} to collection {CollectionName}", 
                typeof(TEntity).Name, entity.Id, CollectionName);

            // The repository's boolean is passed straight through. ExecuteAsync treats false as a
            // failed sync.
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
            _logger.LogError(ex, 
                "Error saving entity {EntityType} with ID {EntityId}", 
                typeof(TEntity).Name, entity.Id);
            // Unlike the load and populate hooks, save errors become false instead of propagating.
            // The caller therefore returns its generic save-failure message without the exception.
            return false;
        }
    }

    /// <summary>
    /// Gets current values of all denormalized fields for change detection
    /// </summary>
    private Dictionary<string, object?> GetDenormalizedFieldValues(TEntity entity)
    {
        var values = new Dictionary<string, object?>();

        // Get all properties with DenormalizedField or DenormalizedCollection attributes
        var entityType = typeof(TEntity);
        // Reflection runs on every call and covers only public instance properties, so non-public
        // denormalized properties are never compared.
        var properties = entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance);

        foreach (var property in properties)
        {
            var denormalizedFieldAttr = property.GetCustomAttribute<DenormalizedFieldAttribute>();
            var denormalizedCollectionAttr = property.GetCustomAttribute<DenormalizedCollectionAttribute>();

            // A property with either attribute is included, keyed by property name. A property
            // carrying both attributes is still recorded once.
            if (denormalizedFieldAttr != null || denormalizedCollectionAttr != null)
            {
                try
                {
                    var value = property.GetValue(entity);
                    values[property.Name] = value;
                }
                catch (Exception ex)
                {
                    // A property whose getter throws is left out of this snapshot. If it reads
                    // successfully in the other snapshot, GetChangedFields sees it as present on
                    // one side only.
                    _logger.LogWarning(ex, 
                        "Error getting value for denormalized field {FieldName} on {EntityType}", 
                        property.Name, entityType.Name);
                }
            }
        }

        return values;
    }

    /// <summary>
    /// Compares two dictionaries of field values to detect changes
    /// </summary>
    private List<string> GetChangedFields(Dictionary<string, object?> before, Dictionary<string, object?> after)
    {
        var changedFields = new List<string>();

        // Only keys in the after snapshot are examined. A field that could be read before
        // population but not after is never reported as changed.
        foreach (var kvp in after)
        {
            var fieldName = kvp.Key;
            var newValue = kvp.Value;

            if (before.TryGetValue(fieldName, out var oldValue))
            {
                // Compare values, handling nulls
                bool hasChanged = System.Text.Json.JsonSerializer.Serialize(oldValue) != System.Text.Json.JsonSerializer.Serialize(newValue);
                
                if (hasChanged)
                {
                    changedFields.Add(fieldName);
                }
            }
            else
            {
                // Field is new
                if (newValue != null)
                {
                    changedFields.Add(fieldName);
                }
            }
        }

        return changedFields;
    }
}
