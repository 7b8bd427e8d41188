/*
 * Syncs an entity whose type arrives as a string at run time. The name is resolved to a BaseEntity
 * type and its collection name worked out; then DataPopulationService's generic RefreshEntityAsync
 * is bound to that type by reflection and awaited. A non-null refresh result counts as found,
 * after which cascade updates start at depth 0 when a CascadeUpdateService was supplied. The
 * constructor fills the type and collection-name caches, and lookups extend them. The
 * single-argument ExecuteAsync only fails, because it has no type name.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using TorroZo.Data.Platform.Restme;
using TorroZo.Services.Platform.Restme;
using TorroZo.Services.Platform.DataSync.Core;

namespace TorroZo.Services.Platform.DataSync;

public class TypeAwareDataSyncStrategy<T> : IDataSyncStrategy where T:TorroZo.Data.DbCentre
{
    private readonly ILogger<TypeAwareDataSyncStrategy<T>> _logger;
    private readonly DataPopulationService<T> _dataPopulationService;
    private readonly DataPopulationRepository<T> _repository;
    private readonly CascadeUpdateService<T>? _cascadeUpdateService;
    private readonly Dictionary<string, Type> _entityTypeCache = new();
    /// <summary>
    /// GetCollectionName reads this by full type name; LoadEntityTypes also adds short-name keys.
    /// </summary>
    private readonly Dictionary<string, string> _collectionNameCache = new();

    public TypeAwareDataSyncStrategy(ILogger<TypeAwareDataSyncStrategy<T>> logger,
        DataPopulationService<T> dataPopulationService,
        DataPopulationRepository<T> repository,
        CascadeUpdateService<T>? cascadeUpdateService = null)
    {
        _logger = logger;
        _dataPopulationService = dataPopulationService;
        _repository = repository;
        _cascadeUpdateService = cascadeUpdateService;
        LoadEntityTypes();
    }

    public string StrategyName => "TypeAwareDataSync";
    public string EntityType => "Dynamic";
    public string CollectionName => "dynamic";
    public int Priority => 50;
    public bool IsEnabled => true;

    public bool CanHandle(string entityType)
    {
        // Uses the same resolution as ExecuteAsync, so a true answer means ExecuteAsync can
        // resolve the same name.
        return _entityTypeCache.ContainsKey(entityType) || TryResolveEntityType(entityType) != null;
    }

    public async Task<DataSyncResult> ExecuteAsync(string entityId, bool forceRefresh = false,
        string[]? fieldsToRefresh = null, CancellationToken cancellationToken = default)
    {
        // This method requires entity type context - should not be called directly
        _logger.LogWarning("TypeAwareDataSyncStrategy.ExecuteAsync requires entity type context. Use ExecuteAsync with entity type parameter.");
        // Returned on every call; real work goes through the overload that takes an entity type
        // name.
        return DataSyncResult.Failure(StrategyName, "Unknown", entityId, "TypeAwareDataSyncStrategy requires entity type context");
    }

    /// <summary>
    /// Execute data sync for a specific entity type by name
    /// </summary>
    public async Task<DataSyncResult> ExecuteAsync(string entityType, string entityId, bool forceRefresh = false,
        string[]? fieldsToRefresh = null, CancellationToken cancellationToken = default)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Starting type-aware data sync for {EntityType} with ID {EntityId}",
                entityType, entityId);

            // Resolve entity type
            var resolvedType = TryResolveEntityType(entityType);

            // Resolution accepts a short or full name found in the cache, or a namespace-qualified
            // name found by scanning loaded assemblies.
            if (resolvedType == null)
            {
                return DataSyncResult.Failure(StrategyName, entityType, entityId,
                    $"Entity type '{entityType}' not found or not a valid BaseEntity");
            }

            // Get collection name
            var collectionName = GetCollectionName(resolvedType);
            // GetCollectionName falls back to the lowercased type name, so this branch is reached
            // only when the attribute supplies an empty string.
            if (string.IsNullOrEmpty(collectionName))
            {
                return DataSyncResult.Failure(StrategyName, entityType, entityId,
                    $"No collection name found for entity type '{entityType}'");
            }

            // Use reflection to call the generic method
            var getEntityMethod = typeof(DataPopulationService<T>).GetMethod("RefreshEntityAsync", new[] { typeof(string) });
            if (getEntityMethod == null)
            {
                return DataSyncResult.Failure(StrategyName, entityType, entityId,
                    $"RefreshEntityAsync method not found on DataPopulationService");
            }

            var genericMethod = getEntityMethod.MakeGenericMethod(resolvedType);
            // Invoke returns the method's return value as object, and the cast takes it to be a
            // Task.
            var task = (Task)genericMethod.Invoke(_dataPopulationService, new object[] { entityId })!;

            // Awaiting rethrows any exception from the refresh, and the catch turns it into a
            // failure.
            await task;

            // Get the result from the task
            var result = task.GetType().GetProperty("Result")?.GetValue(task);

            // Result is read by reflection because the task's result type is known only at run
            // time; the task has already completed, so reading it does not block. A null result is
            // reported through Failure as a missing entity, leaving EntityFound true.
            if (result == null)
            {
                return DataSyncResult.Failure(StrategyName, entityType, entityId,
                    $"Entity not found with ID: {entityId}");
            }

            _logger.LogInformation("Successfully synchronized {EntityType} with ID {EntityId}",
                entityType, entityId);

            // Trigger cascade updates for dependent entities
            if (_cascadeUpdateService != null)
            {
                // Passes entityType exactly as the caller gave it, short or full, rather than the
                // resolved type's FullName. Depth 0 marks the cascade root.
                var cascadeResult = await _cascadeUpdateService.TriggerCascadeUpdatesAsync(
                    entityType, entityId, collectionName, 0, null, cancellationToken);

                // A failed cascade only skips this log; the sync still returns success.
                if (cascadeResult.Success && cascadeResult.AffectedEntities.Count > 0)
                {
                    _logger.LogInformation("Cascade updates completed for {EntityType} {EntityId}. " +
                        "Affected {Count} entities.",
                        entityType, entityId, cascadeResult.AffectedEntities.Count);
                }
            }

            // As in the generic strategy, fieldsUpdated 1 sets HasChanges while UpdatedFields
            // stays empty.
            return DataSyncResult.CreateSuccess(StrategyName, entityType, entityId, 1, new List<string>());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing type-aware data sync for {EntityType} {EntityId}",
                entityType, entityId);
            return DataSyncResult.Failure(StrategyName, entityType, entityId, ex.Message);
        }
        finally
        {
            stopwatch.Stop();
        }
    }

    /// <summary>
    /// Get collection name for entity type
    /// </summary>
    private string GetCollectionName(Type entityType)
    {
        var entityTypeName = entityType.FullName ?? entityType.Name;

        // Example: Order marked [DbCollection("orders")] yields "orders", and without the
        // attribute "order". The value is stored under the type's full name, so later calls skip
        // the attribute lookup.
        if (_collectionNameCache.TryGetValue(entityTypeName, out var collectionName))
            return collectionName;

        var collectionAttr = entityType.GetCustomAttribute<DbCollectionAttribute>();
        var collection = collectionAttr?.CollectionName ?? entityType.Name.ToLowerInvariant();

        _collectionNameCache[entityTypeName] = collection;
        return collection;
    }

    /// <summary>
    /// Load all concrete entity types that inherit from BaseEntity into cache
    /// </summary>
    private void LoadEntityTypes()
    {
        try
        {
            var currentAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            var mainAssembly = typeof(BaseEntity).Assembly;
            var assemblies = new[] { mainAssembly, currentAssembly };
            
            foreach (var assembly in assemblies)
            {
                // Only concrete types with DbCollectionAttribute are preloaded;
                // TryResolveEntityType can add other BaseEntity types later.
                var entityTypes = assembly.GetTypes()
                    .Where(t => !t.IsAbstract && !t.IsInterface)
                    .Where(t => typeof(BaseEntity).IsAssignableFrom(t))
                    .Where(t => t.GetCustomAttribute<DbCollectionAttribute>() != null);

                foreach (var entityType in entityTypes)
                {
                    var entityTypeName = entityType.FullName ?? entityType.Name;
                    _entityTypeCache[entityTypeName] = entityType;
                    // Types that share a class name across namespaces overwrite each other under
                    // this short-name key, and the last one scanned wins.
                    _entityTypeCache[entityType.Name] = entityType;
                    
                    // Cache collection name
                    var collectionName = GetCollectionName(entityType);
                    // GetCollectionName has already stored the full-name entry, so this line
                    // writes the same value again.
                    _collectionNameCache[entityTypeName] = collectionName;
                    _collectionNameCache[entityType.Name] = collectionName;
                }
            }

            _logger.LogInformation("Loaded {Count} entity types and collection names into cache", _entityTypeCache.Count);
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so construction succeeds with whatever was cached
            // before the failure.
            _logger.LogError(ex, "Error loading entity types into cache");
        }
    }

    /// <summary>
    /// Try to resolve entity type by name using reflection
    /// </summary>
    private Type? TryResolveEntityType(string entityTypeName)
    {
        if (_entityTypeCache.TryGetValue(entityTypeName, out var cachedType))
            return cachedType;

        // Search all loaded assemblies for the type
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        foreach (var assembly in assemblies)
        {
            try
            {
                var type = assembly.GetType(entityTypeName);
                // Unlike the preload, this accepts abstract types and types without
                // DbCollectionAttribute.
                if (type != null && typeof(BaseEntity).IsAssignableFrom(type))
                {
                    // Names that resolve to nothing are not cached, so each miss rescans every
                    // loaded assembly.
                    _entityTypeCache[entityTypeName] = type;
                    return type;
                }
            }
            catch
            {
                // Ignore assemblies that can't be searched
            }
        }

        return null;
    }
}
