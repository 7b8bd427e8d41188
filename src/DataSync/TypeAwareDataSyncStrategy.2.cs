/*
 * Synchronizes one stored entity whose type arrives as a string, so callers can pick the entity
 * type at run time instead of as a generic argument. The constructor caches concrete BaseEntity
 * types with DbCollectionAttribute under their full and short names, along with their collection
 * names. The overload taking an entity type name resolves that name to a Type, finds its
 * collection name, invokes DataPopulationService.RefreshEntityAsync for that type by reflection,
 * and then optionally calls CascadeUpdateService. Every outcome, including thrown exceptions, is
 * returned as a DataSyncResult rather than thrown.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Logging;
using TorroZo.Data;
using TorroZo.Services.Platform.Restme;

namespace TorroZo.Services.DataSync;

/// <summary>
/// Type-aware data sync strategy that can handle any BaseEntity type dynamically
/// </summary>
/// <typeparam name="T">The DbCentre type</typeparam>
public class TypeAwareDataSyncStrategy<T> : IDataSyncStrategy
    where T : TorroZo.Data.DbCentre
{
    private readonly ILogger<TypeAwareDataSyncStrategy<T>> _logger;
    private readonly DataPopulationService<T> _dataPopulationService;
    private readonly TorroZo.Data.Platform.Restme.DataPopulationRepository<T> _repository;
    /// <summary>
    /// Holds the full and short name of each entity type; TryResolveEntityType adds further full
    /// names when it finds them at run time.
    /// </summary>
    private readonly Dictionary<string, Type> _entityTypeCache = new();
    /// <summary>
    /// Filled for each cached type in LoadEntityTypes and on demand by GetCollectionName;
    /// GetCollectionName reads only by full name, so the short-name entries are not consulted
    /// there.
    /// </summary>
    private readonly Dictionary<string, string> _collectionNameCache = new();
    /// <summary>
    /// Optional; when null the cascade step is skipped and the sync still counts as successful.
    /// </summary>
    private readonly CascadeUpdateService<T>? _cascadeUpdateService;

    public TypeAwareDataSyncStrategy(
        ILogger<TypeAwareDataSyncStrategy<T>> logger,
        DataPopulationService<T> dataPopulationService,
        TorroZo.Data.Platform.Restme.DataPopulationRepository<T> repository,
        CascadeUpdateService<T>? cascadeUpdateService = null)
    {
        _logger = logger;
        _dataPopulationService = dataPopulationService;
        _repository = repository;
        _cascadeUpdateService = cascadeUpdateService;
        // Fills both caches before first use; scan errors are logged, so construction does not
        // fail.
        LoadEntityTypes();
    }

    /// <inheritdoc/>
    public string StrategyName => "TypeAwareDataSync";

    /// <inheritdoc/>
    public string EntityType => "Dynamic";

    /// <inheritdoc/>
    public string CollectionName => "dynamic";

    /// <inheritdoc/>
    public int Priority => 50; // Lower priority than entity-specific strategies

    /// <inheritdoc/>
    public bool IsEnabled => true;

    /// <inheritdoc/>
    public bool CanHandle(string entityType)
    {
        // Can handle any entity type that's registered in our cache
        return _entityTypeCache.ContainsKey(entityType) || 
               TryResolveEntityType(entityType) != null;
    }

    /// <inheritdoc/>
    public async Task<DataSyncResult> ExecuteAsync(
        string entityId, 
        bool forceRefresh = false, 
        string[]? fieldsToRefresh = null, 
        CancellationToken cancellationToken = default)
    {
        // This strategy requires type context
        _logger.LogWarning("TypeAwareDataSyncStrategy.ExecuteAsync requires entity type context. Use ExecuteAsync with entity type parameter.");
        
        // The interface overload has no entity type, so it always returns a Failure with entity
        // type "Unknown"; callers must use the overload that takes the entity type name first.
        return DataSyncResult.Failure(StrategyName, "Unknown", entityId, 
            "TypeAwareDataSyncStrategy requires entity type context");
    }

    /// <summary>
    /// Execute data sync with explicit entity type
    /// </summary>
    public async Task<DataSyncResult> ExecuteAsync(
        string entityType,
        string entityId, 
        bool forceRefresh = false, 
        string[]? fieldsToRefresh = null, 
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        
        try
        {
            _logger.LogInformation("Starting type-aware data sync for {EntityType} with ID {EntityId}", 
                entityType, entityId);

            // Resolve the entity type
            var resolvedType = TryResolveEntityType(entityType);
            // Both short and full names are accepted, but short names resolve only if
            // LoadEntityTypes cached them.
            if (resolvedType == null)
            {
                return DataSyncResult.Failure(StrategyName, entityType, entityId,
                    $"Entity type '{entityType}' not found or not a valid BaseEntity");
            }

            // Get collection name from resolved type
            var collectionName = GetCollectionName(resolvedType);
            // GetCollectionName falls back to the lowercased class name, so this branch is reached
            // only if that name is empty.
            if (string.IsNullOrEmpty(collectionName))
            {
                return DataSyncResult.Failure(StrategyName, entityType, entityId,
                    $"No collection name found for entity type '{entityType}'");
            }

            // Use reflection to call generic method with resolved type
            var method = typeof(DataPopulationService<T>).GetMethod(
                nameof(DataPopulationService<T>.RefreshEntityAsync), 
                new[] { typeof(string) });

            // GetMethod searches by name and a single string parameter, so a RefreshEntityAsync
            // with any other signature is not found and leads to this Failure.
            if (method == null)
            {
                return DataSyncResult.Failure(StrategyName, entityType, entityId,
                    "RefreshEntityAsync method not found on DataPopulationService");
            }

            // The Type is only known at run time, so the generic method is built here;
            // MakeGenericMethod throws if the found method is not a generic method definition, and
            // the catch below reports that as a Failure.
            var genericMethod = method.MakeGenericMethod(resolvedType);
            // Invoke returns the Task without awaiting it; an exception thrown before the task is
            // returned arrives wrapped in TargetInvocationException, while one raised inside the
            // task surfaces from the await below.
            var task = (Task)genericMethod.Invoke(_dataPopulationService, new object[] { entityId })!;
            await task;

            // Result is read by reflection because the task's result type is known only at run
            // time; if the task type has no Result property the value is null and the sync is
            // reported as entity not found.
            var result = task.GetType().GetProperty("Result")?.GetValue(task);
            
            // A null refreshed entity gives a Failure, with EntityFound left true on the result.
            if (result == null)
            {
                return DataSyncResult.Failure(StrategyName, entityType, entityId,
                    $"Entity not found with ID: {entityId}");
            }

            _logger.LogInformation("Successfully synchronized {EntityType} with ID {EntityId}", 
                entityType, entityId);

            // Trigger cascade updates if service is available
            if (_cascadeUpdateService != null)
            {
                // The entity type name is passed exactly as the caller supplied it, short or full,
                // together with the resolved collection name.
                var cascadeResult = await _cascadeUpdateService.TriggerCascadeUpdatesAsync(
                    entityType,
                    entityId,
                    collectionName,
                    0,
                    null,
                    cancellationToken);
                
                if (cascadeResult.Success && cascadeResult.AffectedEntities.Count > 0)
                {
                    _logger.LogInformation(
                        "Cascade updates completed for {EntityType} {EntityId}. Affected {Count} entities.",
                        entityType, entityId, cascadeResult.AffectedEntities.Count);
                }
            }

            // Passing 1 sets HasChanges to true; UpdatedFields stays empty.
            return DataSyncResult.CreateSuccess(StrategyName, entityType, entityId, 1);
        }
        catch (Exception ex)
        {
            // Any exception from resolution, reflection, the refresh or the cascade ends here and
            // becomes a Failure carrying the exception message.
            _logger.LogError(ex, "Error executing type-aware data sync for {EntityType} {EntityId}", 
                entityType, entityId);
            return DataSyncResult.Failure(StrategyName, entityType, entityId, ex.Message);
        }
        finally
        {
            stopwatch.Stop();
        }
    }

    #region Private Methods

    /// <summary>
    /// Get collection name from entity type
    /// </summary>
    string GetCollectionName(Type entityType)
    {
        // Keyed by full name, so types with the same short name in different namespaces keep
        // separate entries.
        var cacheKey = entityType.FullName ?? entityType.Name;
        
        if (_collectionNameCache.TryGetValue(cacheKey, out var cachedName))
        {
            return cachedName;
        }

        // Try to get collection name from attributes
        var dbCollectionAttribute = entityType.GetCustomAttribute<Data.DbCollectionAttribute>();
        // For example, a type named Customer without the attribute gets "customer"; with the
        // attribute, its CollectionName is used unchanged.
        var collectionName = dbCollectionAttribute?.CollectionName ?? entityType.Name.ToLowerInvariant();
        
        // Cache the result
        _collectionNameCache[cacheKey] = collectionName;
        
        return collectionName;
    }

    /// <summary>
    /// Load entity types and collection names from loaded assemblies
    /// </summary>
    void LoadEntityTypes()
    {
        try
        {
            var assemblies = new[]
            {
                typeof(BaseEntity).Assembly,
                Assembly.GetExecutingAssembly()
            };

            foreach (var assembly in assemblies)
            {
                var entityTypes = assembly.GetTypes()
                    .Where(t => !t.IsAbstract && !t.IsInterface)
                    .Where(t => typeof(TorroZo.Data.BaseEntity).IsAssignableFrom(t))
                    .Where(t => t.GetCustomAttribute<TorroZo.Data.DbCollectionAttribute>() != null);

                foreach (var entityType in entityTypes)
                {
                    var key = entityType.FullName ?? entityType.Name;
                    _entityTypeCache[key] = entityType;
                    
                    // Also add short name
                    _entityTypeCache[entityType.Name] = entityType;
                    
                    // Cache collection name
                    var collectionName = GetCollectionName(entityType);
                    // GetCollectionName has already stored the full-name entry, so this repeats
                    // it; the short-name entry is added only here, and a later type with the same
                    // short name overwrites it.
                    _collectionNameCache[key] = collectionName;
                    _collectionNameCache[entityType.Name] = collectionName;
                }
            }
            
            // The count is of type-cache keys, so each type normally adds two: one for the full
            // name and one for the short name.
            _logger.LogInformation("Loaded {Count} entity types and collection names into cache", 
                _entityTypeCache.Count);
        }
        catch (Exception ex)
        {
            // A failure part way through keeps whatever was cached before it; later names go
            // through TryResolveEntityType.
            _logger.LogError(ex, "Error loading entity types into cache");
        }
    }

    /// <summary>
    /// Try to resolve entity type by name
    /// </summary>
    Type? TryResolveEntityType(string entityTypeName)
    {
        // A cache hit is the only way a short name resolves, since Assembly.GetType below expects
        // a namespace-qualified name.
        if (_entityTypeCache.TryGetValue(entityTypeName, out var cachedType))
        {
            return cachedType;
        }

        // Try to find in loaded assemblies
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                // Matches need only derive from BaseEntity, without DbCollectionAttribute;
                // GetCollectionName then falls back to the lowercased class name for such a type.
                var type = assembly.GetType(entityTypeName);
                if (type != null && typeof(TorroZo.Data.BaseEntity).IsAssignableFrom(type))
                {
                    // Only successful lookups are cached, so an unknown name rescans every loaded
                    // assembly on each call.
                    _entityTypeCache[entityTypeName] = type;
                    return type;
                }
            }
            catch
            {
                // Ignore assemblies that can't be searched
            }
        }

        // Null makes CanHandle return false and makes ExecuteAsync return a type-not-found
        // Failure.
        return null;
    }

    #endregion
}
