/*
 * Syncs one stored entity whose type is given as a type argument. It loads the document from
 * MongoDB by ObjectId, refills its denormalized fields through DataPopulationService, replaces the
 * stored document and then, when a CascadeUpdateService was supplied, starts cascade updates at
 * depth 0. The untyped ExecuteAsync only returns a failure, because it has no type to work with. A
 * reflection-built cache of entity types backs CanHandle; the constructor fills it and lookups
 * extend it. Collection names come from DbCollectionAttribute, or else the lowercased type name.
 */
using System.Reflection;
using Microsoft.Extensions.Logging;
using TorroZo.Data.Platform.Restme;
using TorroZo.Restme.MongoDb;
using TorroZo.Services.Platform.Restme;
using MongoDB.Driver;
using MongoDB.Bson;
using TorroZo.Services.Platform.DataSync.Core;

namespace TorroZo.Services.Platform.DataSync;

public class GenericDataSyncStrategy<T> : IDataSyncStrategy where T:TorroZo.Data.DbCentre
{
    private readonly ILogger<GenericDataSyncStrategy<T>> _logger;
    private readonly DataPopulationService<T> _dataPopulationService;
    private readonly DataPopulationRepository<T> _repository;
    private readonly CascadeUpdateService<T>? _cascadeUpdateService;
    /// <summary>
    /// Maps both full and short type names to entity types. LoadEntityTypes and
    /// TryResolveEntityType write it, and CanHandle reads it.
    /// </summary>
    private readonly Dictionary<string, Type> _entityTypeCache = new();

    public GenericDataSyncStrategy(ILogger<GenericDataSyncStrategy<T>> logger, 
        DataPopulationService<T> dataPopulationService,
        DataPopulationRepository<T> repository,
        CascadeUpdateService<T>? cascadeUpdateService = null)
    {
        _logger = logger;
        _dataPopulationService = dataPopulationService;
        _repository = repository;
        _cascadeUpdateService = cascadeUpdateService;
        // Fills the type cache during construction, so CanHandle can usually answer from the
        // dictionary without scanning assemblies.
        LoadEntityTypes();
    }

    public string StrategyName => "GenericDataSync";
    public string EntityType => "Generic";
    public string CollectionName => "generic";
    public int Priority => 100;
    public bool IsEnabled => true;

    /// <summary>
    /// The cache is checked first. On a miss it scans every loaded assembly, which finds a type
    /// only by its namespace-qualified name, because Assembly.GetType needs the full name.
    /// </summary>
    public bool CanHandle(string entityType)
    {
        // Generic strategy can handle any entity type that inherits from BaseEntity
        return _entityTypeCache.ContainsKey(entityType) || TryResolveEntityType(entityType) != null;
    }

    public async Task<DataSyncResult> ExecuteAsync(string entityId, bool forceRefresh = false, 
        string[]? fieldsToRefresh = null, CancellationToken cancellationToken = default)
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        
        try
        {
            // Generic strategy needs entity type information
            // This is a fallback implementation that should be overridden by specific strategies
            _logger.LogWarning("GenericDataSyncStrategy requires entity type context. Use specific strategy or pass entity type in job.");
            // Returned on every call whatever the entityId, so real work goes through the generic
            // overload.
            return DataSyncResult.Failure(StrategyName, "Unknown", entityId, "GenericDataSyncStrategy requires entity type context");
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
    /// Execute data sync for a specific entity type with compile-time safety
    /// </summary>
    public async Task<DataSyncResult> ExecuteAsync<TEntity>(string entityId, bool forceRefresh = false,
        string[]? fieldsToRefresh = null, CancellationToken cancellationToken = default) where TEntity : BaseEntity
    {
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // FullName feeds the result, the logs and the cascade call; Name is used only when
        // FullName is null.
        var entityTypeName = typeof(TEntity).FullName ?? typeof(TEntity).Name;
        
        try
        {
            _logger.LogInformation("Starting generic data sync for {EntityType} with ID {EntityId}", 
                entityTypeName, entityId);

            // Get the entity
            var entity = await GetEntityAsync<TEntity>(entityId, cancellationToken);
            // A missing document is reported through Failure, so EntityFound stays true and only
            // the message tells it apart from other failures.
            if (entity == null)
            {
                return DataSyncResult.Failure(StrategyName, entityTypeName, entityId, 
                    $"Entity not found with ID: {entityId}");
            }

            // Populate denormalized fields - completely generic
            await _dataPopulationService.PopulateDenormalizedFieldsAsyncGeneric<TEntity>(entity);
            // Population has run by this point, and the save comes next, so the replaced document
            // carries the refreshed denormalized values.
            _logger.LogInformation("Denormalized fields populated for {EntityType} {EntityId}", 
                entityTypeName, entityId);

            // Save updated entity - completely generic
            await SaveEntityAsync<TEntity>(entity, cancellationToken);

            _logger.LogInformation("Successfully synchronized {EntityType} with ID {EntityId}", 
                entityTypeName, entityId);

            // Trigger cascade updates for dependent entities
            if (_cascadeUpdateService != null)
            {
                var collectionName = GetCollectionName<TEntity>();
                // Depth 0 marks this entity as the root of the cascade.
                var cascadeResult = await _cascadeUpdateService.TriggerCascadeUpdatesAsync(
                    entityTypeName, entityId, collectionName, 0, null, cancellationToken);
                
                // A failed cascade only skips this log; the method still returns success below.
                if (cascadeResult.Success && cascadeResult.AffectedEntities.Count > 0)
                {
                    _logger.LogInformation("Cascade updates completed for {EntityType} {EntityId}. " +
                        "Affected {Count} entities.",
                        entityTypeName, entityId, cascadeResult.AffectedEntities.Count);
                }
            }

            // fieldsUpdated 1 makes HasChanges true while UpdatedFields stays empty, since no
            // field list is gathered here.
            return DataSyncResult.CreateSuccess(StrategyName, entityTypeName, entityId, 1, new List<string>());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing generic data sync for {EntityType} {EntityId}", 
                entityTypeName, entityId);
            // Exceptions from lookup, population, save or cascade all end here and become a
            // Failure carrying only ex.Message. This includes a malformed entityId rejected by
            // ObjectId.Parse.
            return DataSyncResult.Failure(StrategyName, entityTypeName, entityId, ex.Message);
        }
        finally
        {
            stopwatch.Stop();
        }
    }

    private async Task<TEntity?> GetEntityAsync<TEntity>(string entityId, CancellationToken cancellationToken) where TEntity : BaseEntity
    {
        try
        {
            var collectionName = GetCollectionName<TEntity>();
            // Casting through object lets the generic DbCentre convert to MongoDbCentre. If the
            // repository holds another kind of DbCentre, this throws InvalidCastException, which
            // ExecuteAsync turns into a failure result.
            var collection = ((MongoDbCentre)(object)_repository.DbCentre).GetCollection<TEntity>(collectionName);
            // Throws FormatException for an id that is not a 24-character hex ObjectId string.
            var objectId = ObjectId.Parse(entityId);
            var filter = Builders<TEntity>.Filter.Eq("_id", objectId);
            
            // Yields null when no document matches, which ExecuteAsync treats as not found.
            return await collection.Find(filter)
                .FirstOrDefaultAsync(cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error retrieving entity {EntityType} with ID {EntityId}", 
                typeof(TEntity).Name, entityId);
            // Rethrows after logging, so the outer ExecuteAsync still builds the failure result.
            throw;
        }
    }

    private async Task SaveEntityAsync<TEntity>(TEntity entity, CancellationToken cancellationToken) where TEntity : BaseEntity
    {
        try
        {
            var collectionName = GetCollectionName<TEntity>();
            var collection = ((MongoDbCentre)(object)_repository.DbCentre).GetCollection<TEntity>(collectionName);
            // Matches on the entity's own Id, so the document replaced is the one just loaded.
            var filter = Builders<TEntity>.Filter.Eq("_id", entity.Id);
            
            // With IsUpsert false, a document deleted between load and save is not recreated. The
            // replace then matches nothing and raises no error.
            await collection.ReplaceOneAsync(filter, entity, new ReplaceOptions 
            { 
                IsUpsert = false 
            }, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving entity {EntityType} with ID {EntityId}", 
                typeof(TEntity).Name, entity.Id);
            throw;
        }
    }

    /// <summary>
    /// Get collection name from entity type using attributes or convention
    /// </summary>
    private string GetCollectionName<TEntity>() where TEntity : BaseEntity
    {
        var entityType = typeof(TEntity);
        // Example: a class Invoice marked [DbCollection("invoices")] maps to "invoices"; without
        // the attribute it maps to "invoice".
        var collectionAttr = entityType.GetCustomAttribute<DbCollectionAttribute>();
        if (collectionAttr != null)
            return collectionAttr.CollectionName;
        
        return entityType.Name.ToLowerInvariant();
    }

    /// <summary>
    /// Load all concrete entity types that inherit from BaseEntity into cache
    /// </summary>
    private void LoadEntityTypes()
    {
        try
        {
            // Scans the assembly that holds BaseEntity and the one running this code. If they are
            // the same assembly, the second pass just rewrites the same keys.
            var currentAssembly = System.Reflection.Assembly.GetExecutingAssembly();
            var mainAssembly = typeof(BaseEntity).Assembly;
            var assemblies = new[] { mainAssembly, currentAssembly };
            
            foreach (var assembly in assemblies)
            {
                // Only concrete types marked with DbCollectionAttribute are cached up front. Other
                // BaseEntity types can still be added later by TryResolveEntityType.
                var entityTypes = assembly.GetTypes()
                    .Where(t => !t.IsAbstract && !t.IsInterface)
                    .Where(t => typeof(BaseEntity).IsAssignableFrom(t))
                    .Where(t => t.GetCustomAttribute<DbCollectionAttribute>() != null);

                foreach (var entityType in entityTypes)
                {
                    var entityTypeName = entityType.FullName ?? entityType.Name;
                    _entityTypeCache[entityTypeName] = entityType;
                    // The short name is also a key, so two types with the same class name in
                    // different namespaces overwrite each other, and the last one scanned wins.
                    _entityTypeCache[entityType.Name] = entityType;
                }
            }

            // The count is of keys, so each type usually adds two: its full name and its short
            // name.
            _logger.LogInformation("Loaded {Count} entity types into cache", _entityTypeCache.Count);
        }
        catch (Exception ex)
        {
            // A failure, such as GetTypes being unable to load a type, is logged and swallowed,
            // leaving the cache partly filled; lookups then fall back to the assembly scan.
            _logger.LogError(ex, "Error loading entity types into cache");
        }
    }

    /// <summary>
    /// Try to resolve entity type by name using reflection
    /// </summary>
    private Type? TryResolveEntityType(string entityTypeName)
    {
        // A cache hit may be a short name stored by LoadEntityTypes. The assembly scan below
        // resolves full names only.
        if (_entityTypeCache.TryGetValue(entityTypeName, out var cachedType))
            return cachedType;

        // Search all loaded assemblies for the type
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        foreach (var assembly in assemblies)
        {
            try
            {
                var type = assembly.GetType(entityTypeName);
                // Unlike the constructor scan, this accepts any type assignable to BaseEntity,
                // including abstract ones and ones without DbCollectionAttribute.
                if (type != null && typeof(BaseEntity).IsAssignableFrom(type))
                {
                    // Only hits are cached; a name that resolves to nothing is rescanned on every
                    // call.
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
