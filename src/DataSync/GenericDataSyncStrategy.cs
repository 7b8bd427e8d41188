/*
 * Refreshes the denormalized fields of one stored entity whose type is known at compile time. The
 * generic ExecuteAsync loads the document by ObjectId, has DataPopulationService fill its
 * denormalized fields, replaces the document in its collection and, when a CascadeUpdateService
 * was supplied, starts cascade updates for dependents at depth 0. The collection name comes from
 * DbCollectionAttribute or the lowercased type name. A type cache, filled at construction and
 * extended by lookups, answers CanHandle. Exceptions are logged and returned as Failure results
 * rather than thrown to the caller.
 */
using System.Diagnostics;
using System.Reflection;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo.Data.Repositories.Restme;
using TorroZo.Services.DataSync.Core;
using TorroZo.Services.Restme;

namespace TorroZo.Services.DataSync;

public class GenericDataSyncStrategy : IDataSyncStrategy
{
    private readonly ILogger<GenericDataSyncStrategy> _logger;
    private readonly DataPopulationService _dataPopulationService;
    private readonly DataPopulationRepository _repository;
    private readonly CascadeUpdateService? _cascadeUpdateService;
    /// <summary>
    /// Maps both the full and the simple type name to the same Type, so CanHandle accepts either
    /// form; LoadEntityTypes fills it and TryResolveEntityType adds to it.
    /// </summary>
    private readonly Dictionary<string, Type> _entityTypeCache = new();

    public GenericDataSyncStrategy(
        ILogger<GenericDataSyncStrategy> logger,
        DataPopulationService dataPopulationService,
        DataPopulationRepository repository,
        CascadeUpdateService? cascadeUpdateService = null)
    {
        _logger = logger;
        _dataPopulationService = dataPopulationService;
        _repository = repository;
        _cascadeUpdateService = cascadeUpdateService;
        // Runs after _logger is assigned, because the scan logs its count and any error.
        LoadEntityTypes();
    }

    public string StrategyName => "GenericDataSync";
    public string EntityType => "Generic";
    public string CollectionName => "generic";
    public int Priority => 100;
    public bool IsEnabled => true;

    public bool CanHandle(string entityType)
    {
        // A cache miss falls through to a search of every loaded assembly, which also caches the
        // name when a match is found.
        return _entityTypeCache.ContainsKey(entityType) || TryResolveEntityType(entityType) != null;
    }

    /// <summary>
    /// Runs in a fixed order: load, populate, save, then cascade. The reported entity type is the
    /// full type name, and a success always reports one updated field.
    /// </summary>
    public async Task<DataSyncResult> ExecuteAsync<TEntity>(
        string entityId,
        bool forceRefresh = false,
        string[] fieldsToRefresh = null,
        CancellationToken cancellationToken = default)
        where TEntity : BaseEntity
    {
        var stopwatch = Stopwatch.StartNew();
        var entityTypeName = typeof(TEntity).FullName ?? typeof(TEntity).Name;

        try
        {
            _logger.LogInformation("Starting generic data sync for {EntityType} with ID {EntityId}",
                entityTypeName, entityId);

            var entity = await GetEntityAsync<TEntity>(entityId, cancellationToken);
            // A missing document yields a generic Failure, so EntityFound stays true on this
            // result.
            if (entity == null)
            {
                return DataSyncResult.Failure(StrategyName, entityTypeName, entityId,
                    $"Entity not found with ID: {entityId}");
            }

            // Population happens before the save so the replaced document carries the refreshed
            // values.
            await _dataPopulationService.PopulateDenormalizedFieldsAsyncGeneric(entity);

            _logger.LogInformation("Denormalized fields populated for {EntityType} {EntityId}",
                entityTypeName, entityId);

            await SaveEntityAsync(entity, cancellationToken);

            _logger.LogInformation("Successfully synchronized {EntityType} with ID {EntityId}",
                entityTypeName, entityId);

            // The cascade starts only after the save, so dependents see the new values; depth 0
            // and a null visited set mark this entity as the root. The returned result does not
            // depend on the cascade outcome.
            if (_cascadeUpdateService != null)
            {
                var collectionName = GetCollectionName<TEntity>();
                var cascadeResult = await _cascadeUpdateService.TriggerCascadeUpdatesAsync(
                    entityTypeName,
                    entityId,
                    collectionName,
                    cascadeDepth: 0,
                    visitedEntities: null,
                    cancellationToken: cancellationToken);

                if (cascadeResult.Success && cascadeResult.AffectedEntities.Count > 0)
                {
                    _logger.LogInformation(
                        "Cascade updates completed for {EntityType} {EntityId}. Affected {Count} entities.",
                        entityTypeName, entityId, cascadeResult.AffectedEntities.Count);
                }
            }

            // Passing 1 makes HasChanges true on the result.
            return DataSyncResult.CreateSuccess(StrategyName, entityTypeName, entityId, 1);
        }
        catch (Exception ex)
        {
            // Reached for errors from lookup, population, save or cascade, including the
            // ObjectId.Parse error for an ID that is not a valid ObjectId string.
            _logger.LogError(ex, "Error executing generic data sync for {EntityType} {EntityId}",
                entityTypeName, entityId);
            return DataSyncResult.Failure(StrategyName, entityTypeName, entityId, ex.Message);
        }
        finally
        {
            stopwatch.Stop();
        }
    }

    /// <summary>
    /// Without a type argument there is no collection or document type to load, so this overload
    /// always returns a Failure with entity type "Unknown".
    /// </summary>
    public async Task<DataSyncResult> ExecuteAsync(
        string entityId,
        bool forceRefresh = false,
        string[] fieldsToRefresh = null,
        CancellationToken cancellationToken = default)
    {
        var stopwatch = Stopwatch.StartNew();
        try
        {
            _logger.LogWarning(
                "GenericDataSyncStrategy requires entity type context. Use specific strategy or pass entity type in job.");
            return DataSyncResult.Failure(StrategyName, "Unknown", entityId,
                "GenericDataSyncStrategy requires entity type context");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing generic data sync for entity {EntityId}", entityId);
            return DataSyncResult.Failure(StrategyName, "Unknown", entityId, ex.Message);
        }
        finally
        {
            stopwatch.Stop();
        }
    }

    /// <summary>
    /// entityId must parse as an ObjectId, otherwise ObjectId.Parse throws; the error is logged and
    /// rethrown to ExecuteAsync. Returns null when no document matches.
    /// </summary>
    private async Task<TEntity?> GetEntityAsync<TEntity>(string entityId, CancellationToken cancellationToken)
        where TEntity : BaseEntity
    {
        try
        {
            var collectionName = GetCollectionName<TEntity>();
            var collection = _repository.DbCentre.GetCollection<TEntity>(collectionName);
            var objectId = ObjectId.Parse(entityId);
            var filter = Builders<TEntity>.Filter.Eq("_id", objectId);
            return await collection.Find(filter).FirstOrDefaultAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving entity {EntityType} with ID {EntityId}",
                typeof(TEntity).Name, entityId);
            throw;
        }
    }

    /// <summary>
    /// Replaces the whole document whose _id equals entity.Id; no upsert option is passed, so a
    /// document that no longer exists is not recreated.
    /// </summary>
    private async Task SaveEntityAsync<TEntity>(TEntity entity, CancellationToken cancellationToken)
        where TEntity : BaseEntity
    {
        try
        {
            var collectionName = GetCollectionName<TEntity>();
            var collection = _repository.DbCentre.GetCollection<TEntity>(collectionName);
            var filter = Builders<TEntity>.Filter.Eq("_id", entity.Id);
            await collection.ReplaceOneAsync(filter, entity, cancellationToken: cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving entity {EntityType} with ID {EntityId}",
                typeof(TEntity).Name, entity.Id);
            throw;
        }
    }

    /// <summary>
    /// For example, a type named Order without the attribute maps to the collection "order".
    /// </summary>
    private string GetCollectionName<TEntity>() where TEntity : BaseEntity
    {
        var entityType = typeof(TEntity);
        var collectionAttr = entityType.GetCustomAttribute<DbCollectionAttribute>();
        return collectionAttr?.CollectionName ?? entityType.Name.ToLowerInvariant();
    }

    /// <summary>
    /// Scans the assembly of BaseEntity and the executing assembly for concrete BaseEntity types
    /// that carry DbCollectionAttribute. If GetTypes throws, the error is logged, entries added so
    /// far remain and construction continues. Two types with the same simple name overwrite each
    /// other's simple-name entry, the later one winning.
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
                }
            }

            // The count is of keys, not types, since each type adds up to two entries.
            _logger.LogInformation("Loaded {Count} entity types into cache", _entityTypeCache.Count);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading entity types into cache");
        }
    }

    /// <summary>
    /// Unlike the constructor scan, accepts any type assignable to BaseEntity, with or without
    /// DbCollectionAttribute, and caches it under exactly the name that was asked for.
    /// </summary>
    private Type? TryResolveEntityType(string entityTypeName)
    {
        if (_entityTypeCache.TryGetValue(entityTypeName, out var cached))
        {
            return cached;
        }

        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        foreach (var assembly in assemblies)
        {
            try
            {
                // Assembly.GetType needs a namespace-qualified name and returns null when absent;
                // the catch lets an error in one assembly not stop the search of the others.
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

        // A null result makes CanHandle return false for this name.
        return null;
    }
}
