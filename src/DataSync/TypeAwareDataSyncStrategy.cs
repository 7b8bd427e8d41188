/*
 * Refreshes one stored entity whose type is given only as a string at run time. ExecuteAsync with
 * an entity type resolves the Type through a cache or the loaded assemblies, works out its
 * collection name, calls the generic DataPopulationService.RefreshEntityAsync through reflection
 * and treats a null result as a missing entity. After a refresh it starts cascade updates for
 * dependents at depth 0 when a CascadeUpdateService was supplied. Two caches, one for types and
 * one for collection names, are filled in the constructor and extended by lookups. Exceptions are
 * logged and returned as Failure results.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Logging;
using TorroZo.Data.Repositories.Restme;
using TorroZo.Services.DataSync.Core;
using TorroZo.Services.Restme;

namespace TorroZo.Services.DataSync;

/// <summary>
/// Type-aware data synchronization strategy that uses entity type name to execute data sync
/// Handles dynamic entity types by resolving types at runtime
/// </summary>
public class TypeAwareDataSyncStrategy : IDataSyncStrategy
{
    private readonly ILogger<TypeAwareDataSyncStrategy> _logger;
    private readonly DataPopulationService _dataPopulationService;
    private readonly DataPopulationRepository _repository;
    private readonly CascadeUpdateService? _cascadeUpdateService;
    /// <summary>
    /// Holds the full and the simple type name for each scanned type, both pointing to the same
    /// Type.
    /// </summary>
    private readonly Dictionary<string, Type> _entityTypeCache = new();
    /// <summary>
    /// Keyed by full type name in GetCollectionName; LoadEntityTypes also stores simple-name keys.
    /// </summary>
    private readonly Dictionary<string, string> _collectionNameCache = new();

    public TypeAwareDataSyncStrategy(
        ILogger<TypeAwareDataSyncStrategy> logger,
        DataPopulationService dataPopulationService,
        DataPopulationRepository repository,
        CascadeUpdateService? cascadeUpdateService = null)
    {
        _logger = logger;
        _dataPopulationService = dataPopulationService;
        _repository = repository;
        _cascadeUpdateService = cascadeUpdateService;
        // Runs after all fields are assigned, since it writes both caches and logs.
        LoadEntityTypes();
    }

    public string StrategyName => "TypeAwareDataSync";
    public string EntityType => "Dynamic"; // This strategy can handle any entity type
    public string CollectionName => "dynamic";
    public int Priority => 50;
    public bool IsEnabled => true;

    public bool CanHandle(string entityType)
    {
        // A cache miss searches all loaded assemblies and caches any match.
        return _entityTypeCache.ContainsKey(entityType) || TryResolveEntityType(entityType) != null;
    }

    /// <summary>
    /// Without an entity type no generic refresh can be built, so this overload always returns a
    /// Failure with entity type "Unknown".
    /// </summary>
    public async Task<DataSyncResult> ExecuteAsync(
        string entityId,
        bool forceRefresh = false,
        string[] fieldsToRefresh = null,
        CancellationToken cancellationToken = default)
    {
        _logger.LogWarning("TypeAwareDataSyncStrategy.ExecuteAsync requires entity type context. Use ExecuteAsync with entity type parameter.");
        return DataSyncResult.Failure(StrategyName, "Unknown", entityId, "TypeAwareDataSyncStrategy requires entity type context");
    }

    /// <summary>
    /// Every check that fails returns a Failure carrying the entity type exactly as the caller
    /// passed it, which may be a simple or a full name.
    /// </summary>
    public async Task<DataSyncResult> ExecuteAsync(
        string entityType,
        string entityId,
        bool forceRefresh = false,
        string[] fieldsToRefresh = null,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();

        try
        {
            _logger.LogInformation("Starting type-aware data sync for {EntityType} with ID {EntityId}",
                entityType, entityId);

            // Resolve the entity type
            var resolvedType = TryResolveEntityType(entityType);
            // Null when the name is neither cached nor a BaseEntity type found by
            // Assembly.GetType.
            if (resolvedType == null)
            {
                return DataSyncResult.Failure(StrategyName, entityType, entityId,
                    $"Entity type '{entityType}' not found or not a valid BaseEntity");
            }

            // Get collection name
            var collectionName = GetCollectionName(resolvedType);
            // GetCollectionName falls back to the lowercased type name when the attribute's name
            // is null, so this only triggers when the attribute's CollectionName is an empty
            // string.
            if (string.IsNullOrEmpty(collectionName))
            {
                return DataSyncResult.Failure(StrategyName, entityType, entityId,
                    $"No collection name found for entity type '{entityType}'");
            }

            // Check if RefreshEntityAsync method exists
            var refreshMethod = typeof(DataPopulationService).GetMethod(
                nameof(DataPopulationService.RefreshEntityAsync),
                new[] { typeof(string) });

            // GetMethod with a parameter-type array looks for a public method taking one string; a
            // null here means no such overload exists.
            if (refreshMethod == null)
            {
                return DataSyncResult.Failure(StrategyName, entityType, entityId,
                    "RefreshEntityAsync method not found on DataPopulationService");
            }

            // Make the method generic
            var genericMethod = refreshMethod.MakeGenericMethod(resolvedType);

            // Invoke the method
            var task = (Task)genericMethod.Invoke(_dataPopulationService, new object[] { entityId });
            // Awaiting the returned Task is what surfaces errors thrown inside the refresh,
            // sending them to the catch below.
            await task;

            // The result type depends on resolvedType, so the completed Task's Result is read
            // through reflection; after the await this does not block.
            var result = task.GetType().GetProperty("Result")?.GetValue(task);

            // A null refreshed entity is reported as not found with a generic Failure, leaving
            // EntityFound true.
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
                // Receives the resolved collection name, but the entity type string as the caller
                // passed it.
                var cascadeResult = await _cascadeUpdateService.TriggerCascadeUpdatesAsync(
                    entityType,
                    entityId,
                    collectionName,
                    cascadeDepth: 0,
                    visitedEntities: null,
                    cancellationToken: cancellationToken);

                if (cascadeResult.Success && cascadeResult.AffectedEntities.Count > 0)
                {
                    _logger.LogInformation(
                        "Cascade updates completed for {EntityType} {EntityId}. Affected {Count} entities.",
                        entityType, entityId, cascadeResult.AffectedEntities.Count);
                }
            }

            // Passing 1 makes HasChanges true on the result.
            return DataSyncResult.CreateSuccess(StrategyName, entityType, entityId, 1);
        }
        catch (Exception ex)
        {
            // Also catches reflection errors, for example MakeGenericMethod failing when the found
            // method is not a generic method definition.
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
    /// Caches by full name; for example a type Shop.Order without the attribute resolves to
    /// "order", stored under "Shop.Order", and later calls return that cached value.
    /// </summary>
    private string GetCollectionName(Type entityType)
    {
        var cacheKey = entityType.FullName ?? entityType.Name;
        if (_collectionNameCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        var collectionAttr = entityType.GetCustomAttribute<DbCollectionAttribute>();
        var collectionName = collectionAttr?.CollectionName ?? entityType.Name.ToLowerInvariant();

        _collectionNameCache[cacheKey] = collectionName;
        return collectionName;
    }

    /// <summary>
    /// Scans the assembly of BaseEntity and the executing assembly for concrete BaseEntity types
    /// carrying DbCollectionAttribute, caching each type and its collection name. If GetTypes
    /// throws, the error is logged and entries added so far remain.
    /// </summary>
    private void LoadEntityTypes()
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
                var types = assembly.GetTypes()
                    .Where(t => !t.IsAbstract && !t.IsInterface)
                    .Where(t => typeof(BaseEntity).IsAssignableFrom(t))
                    .Where(t => t.GetCustomAttribute<DbCollectionAttribute>() != null);

                foreach (var type in types)
                {
                    var fullName = type.FullName ?? type.Name;
                    _entityTypeCache[fullName] = type;
                    _entityTypeCache[type.Name] = type;

                    // Cache collection name
                    var collectionName = GetCollectionName(type);
                    // These writes repeat the full-name entry GetCollectionName just stored and
                    // add a simple-name entry, which GetCollectionName itself never reads.
                    _collectionNameCache[fullName] = collectionName;
                    _collectionNameCache[type.Name] = collectionName;
                }
            }

            _logger.LogInformation("Loaded {Count} entity types and collection names into cache", _entityTypeCache.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading entity types into cache");
        }
    }

    /// <summary>
    /// Accepts any type assignable to BaseEntity, even one without DbCollectionAttribute, and
    /// caches it under the exact name requested; no collection name is cached here.
    /// </summary>
    private Type? TryResolveEntityType(string entityTypeName)
    {
        if (_entityTypeCache.TryGetValue(entityTypeName, out var cached))
        {
            return cached;
        }

        // Try to resolve from all loaded assemblies
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        foreach (var assembly in assemblies)
        {
            try
            {
                // Assembly.GetType needs a namespace-qualified name and returns null when absent;
                // errors from one assembly are ignored so the others are still searched.
                var type = assembly.GetType(entityTypeName);
                if (type != null && typeof(BaseEntity).IsAssignableFrom(type))
                {
                    _entityTypeCache[entityTypeName] = type;
                    return type;
                }
            }
            catch
            {
                // Continue searching
            }
        }

        // A null result makes CanHandle false and ExecuteAsync return a Failure.
        return null;
    }
}
