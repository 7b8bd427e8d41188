/*
 * Refreshes the denormalized fields of one stored entity whose type is given as a generic
 * argument, saves it back and then optionally starts cascade updates for documents that depend on
 * it. The constructor scans the data assembly and the executing assembly for concrete BaseEntity
 * types marked with DbCollectionAttribute and caches them by name, and CanHandle answers from that
 * cache or a wider assembly search. ExecuteAsync<TEntity> reads the entity through the repository,
 * fills its fields through DataPopulationService, replaces the document through the Mongo query,
 * and then calls CascadeUpdateService when one was injected. Every outcome, including thrown
 * exceptions, comes back as a DataSyncResult.
 */
using System.Diagnostics;
using System.Linq.Expressions;
using System.Reflection;
using Microsoft.Extensions.Logging;
using TorroZo.Data;
using TorroZo.Restme.MongoDb;
using TorroZo.Services.Platform.Restme;

namespace TorroZo.Services.DataSync;

/// <summary>
/// Generic data sync strategy that works with any BaseEntity type dynamically
/// </summary>
/// <typeparam name="T">The DbCentre type</typeparam>
public class GenericDataSyncStrategy<T> : IDataSyncStrategy
    where T : TorroZo.Data.DbCentre
{
    private readonly ILogger<GenericDataSyncStrategy<T>> _logger;
    private readonly DataPopulationService<T> _dataPopulationService;
    private readonly TorroZo.Data.Platform.Restme.DataPopulationRepository<T> _repository;
    /// <summary>
    /// Maps both the full name and the short name of each entity type to its Type; filled in the
    /// constructor and extended by TryResolveEntityType on each successful lookup.
    /// </summary>
    private readonly Dictionary<string, Type> _entityTypeCache = new();
    /// <summary>
    /// Optional dependency; when it is null the cascade step in ExecuteAsync&lt;TEntity&gt; is
    /// skipped and the sync still succeeds.
    /// </summary>
    private readonly CascadeUpdateService<T>? _cascadeUpdateService;

    public GenericDataSyncStrategy(
        ILogger<GenericDataSyncStrategy<T>> logger,
        DataPopulationService<T> dataPopulationService,
        TorroZo.Data.Platform.Restme.DataPopulationRepository<T> repository,
        CascadeUpdateService<T>? cascadeUpdateService = null)
    {
        _logger = logger;
        _dataPopulationService = dataPopulationService;
        _repository = repository;
        _cascadeUpdateService = cascadeUpdateService;
        // Runs during construction so CanHandle can answer from the cache at once; reflection
        // errors are logged inside LoadEntityTypes, so construction still succeeds with a partial
        // or empty cache.
        LoadEntityTypes();
    }

    /// <inheritdoc/>
    public string StrategyName => "GenericDataSync";

    /// <inheritdoc/>
    public string EntityType => "Generic";

    /// <inheritdoc/>
    public string CollectionName => "generic";

    /// <inheritdoc/>
    public int Priority => 100; // Lower priority than entity-specific strategies

    /// <inheritdoc/>
    public bool IsEnabled => true;

    /// <inheritdoc/>
    public bool CanHandle(string entityType)
    {
        // Try to find the entity type in loaded assemblies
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
        var stopwatch = Stopwatch.StartNew();
        
        try
        {
            // This overload has no entity type to work with, so the try body always returns a
            // Failure with entity type "Unknown"; a real sync goes through ExecuteAsync<TEntity>.
            _logger.LogWarning("GenericDataSyncStrategy requires entity type context. Use specific strategy or pass entity type in job.");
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

    /// <inheritdoc/>
    public async Task<DataSyncResult> ExecuteAsync<TEntity>(
        string entityId, 
        bool forceRefresh = false, 
        string[]? fieldsToRefresh = null, 
        CancellationToken cancellationToken = default) 
        where TEntity : BaseEntity
    {
        var stopwatch = Stopwatch.StartNew();
        // The full name is used in every log line, in the result and as the entity type passed to
        // the cascade service.
        var entityTypeName = typeof(TEntity).FullName ?? typeof(TEntity).Name;
        
        try
        {
            _logger.LogInformation("Starting generic data sync for {EntityType} with ID {EntityId}", 
                entityTypeName, entityId);

            // Get entity using service layer
            var entity = await GetEntityAsync<TEntity>(entityId, cancellationToken);
            // A null entity yields Failure rather than EntityNotFound, so EntityFound stays true
            // on this result; otherwise the steps run in order: fetch, populate fields in memory,
            // replace the stored document, then cascade.
            if (entity == null)
            {
                return DataSyncResult.Failure(StrategyName, entityTypeName, entityId, 
                    $"Entity not found with ID: {entityId}");
            }

            // Refresh denormalized fields
            await _dataPopulationService.PopulateDenormalizedFieldsAsyncGeneric<TEntity>(entity);
            
            _logger.LogInformation("Denormalized fields populated for {EntityType} {EntityId}", 
                entityTypeName, entityId);

            // Save the updated entity back to database
            await SaveEntityAsync<TEntity>(entity, cancellationToken);

            _logger.LogInformation("Successfully synchronized {EntityType} with ID {EntityId}", 
                entityTypeName, entityId);

            // Trigger cascade updates if service is available
            if (_cascadeUpdateService != null)
            {
                // Uses the DbCollectionAttribute name, or the lowercased class name when the
                // attribute is absent.
                var collectionName = GetCollectionName<TEntity>();
                var cascadeResult = await _cascadeUpdateService.TriggerCascadeUpdatesAsync(
                    entityTypeName,
                    entityId,
                    collectionName,
                    0,
                    null,
                    cancellationToken);
                
                // A cascade result with Success false only skips this log line; the sync is still
                // reported as successful, whereas an exception thrown by the cascade call is
                // caught below and turns the whole result into a Failure even though the entity
                // was already saved.
                if (cascadeResult.Success && cascadeResult.AffectedEntities.Count > 0)
                {
                    _logger.LogInformation(
                        "Cascade updates completed for {EntityType} {EntityId}. Affected {Count} entities.",
                        entityTypeName, entityId, cascadeResult.AffectedEntities.Count);
                }
            }

            // Passing 1 as fieldsUpdated makes HasChanges true on every successful sync, while
            // UpdatedFields stays empty.
            return DataSyncResult.CreateSuccess(StrategyName, entityTypeName, entityId, 1);
        }
        catch (Exception ex)
        {
            // Catches errors from the fetch, the population, the save and the cascade alike;
            // nothing is rethrown to the caller, and the message of the exception becomes
            // ErrorMessage.
            _logger.LogError(ex, "Error executing generic data sync for {EntityType} {EntityId}", 
                entityTypeName, entityId);
            return DataSyncResult.Failure(StrategyName, entityTypeName, entityId, ex.Message);
        }
        finally
        {
            stopwatch.Stop();
        }
    }

    #region Private Methods

    /// <summary>
    /// Get entity using service layer
    /// </summary>
    async Task<TEntity> GetEntityAsync<TEntity>(string entityId, CancellationToken cancellationToken) 
        where TEntity : BaseEntity
    {
        // A null from the repository is passed straight through to the null check in
        // ExecuteAsync<TEntity>.
        return await _repository.GetByIdAsync<TEntity>(entityId, cancellationToken);
    }
    
    /// <summary>
    /// Save entity using service layer
    /// </summary>
    async Task SaveEntityAsync<TEntity>(TEntity entity, CancellationToken cancellationToken) 
        where TEntity : BaseEntity
    {
        try
        {
            // The cast through object lets the generic DbCentre be converted to MongoDbCentre; if
            // the repository holds another DbCentre type the cast throws InvalidCastException,
            // which the catch below logs and rethrows.
            var query = ((MongoDbCentre)(object)_repository.DbCentre).GetQuery<TEntity>();
            await query.ReplaceAsync(entity);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving entity {EntityType} with ID {EntityId}", 
                typeof(TEntity).Name, entity.Id);
            // Rethrowing keeps the original stack trace; ExecuteAsync<TEntity> then turns the
            // exception into a Failure result.
            throw;
        }
    }
    
    /// <summary>
    /// Get collection name from entity type
    /// </summary>
    string GetCollectionName<TEntity>() where TEntity : BaseEntity
    {
        var entityType = typeof(TEntity);
        var dbCollectionAttribute = entityType.GetCustomAttribute<Data.DbCollectionAttribute>();
        // For example, a class OrderItem without the attribute maps to "orderitem", while one with
        // the attribute uses its CollectionName as given.
        return dbCollectionAttribute?.CollectionName ?? entityType.Name.ToLowerInvariant();
    }

    /// <summary>
    /// Load entity types from loaded assemblies
    /// </summary>
    void LoadEntityTypes()
    {
        try
        {
            // If the executing assembly is the same one that defines BaseEntity, it is scanned
            // twice; the second pass only overwrites the same keys.
            var assemblies = new[]
            {
                typeof(TorroZo.Data.BaseEntity).Assembly,
                Assembly.GetExecutingAssembly()
            };

            foreach (var assembly in assemblies)
            {
                // Only concrete types that derive from BaseEntity and carry DbCollectionAttribute
                // are cached here; GetTypes can throw when some types in an assembly fail to load,
                // which ends the whole scan in the catch.
                var entityTypes = assembly.GetTypes()
                    .Where(t => !t.IsAbstract && !t.IsInterface)
                    .Where(t => typeof(TorroZo.Data.BaseEntity).IsAssignableFrom(t))
                    .Where(t => t.GetCustomAttribute<Data.DbCollectionAttribute>() != null);

                foreach (var entityType in entityTypes)
                {
                    var key = entityType.FullName ?? entityType.Name;
                    // Keys are overwritten, not added, so when two types in different namespaces
                    // share a short name, the short-name key points to whichever was enumerated
                    // last.
                    _entityTypeCache[key] = entityType;
                    
                    // Also add short name
                    _entityTypeCache[entityType.Name] = entityType;
                }
            }
            
            // The count is of keys, not types: three entity types normally give six entries, one
            // full-name and one short-name key each.
            _logger.LogInformation("Loaded {Count} entity types into cache", _entityTypeCache.Count);
        }
        catch (Exception ex)
        {
            // Types cached before the failure stay in the cache; later lookups fall back to
            // TryResolveEntityType.
            _logger.LogError(ex, "Error loading entity types into cache");
        }
    }

    /// <summary>
    /// Try to resolve entity type by name
    /// </summary>
    Type? TryResolveEntityType(string entityTypeName)
    {
        // Short names resolve only through this cache, because Assembly.GetType below needs a
        // namespace-qualified name.
        if (_entityTypeCache.TryGetValue(entityTypeName, out var cachedType))
        {
            return cachedType;
        }

        // Try to find in loaded assemblies
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                // Unlike LoadEntityTypes, a match here needs no DbCollectionAttribute, so any
                // BaseEntity type found by full name is accepted and cached.
                var type = assembly.GetType(entityTypeName);
                if (type != null && typeof(TorroZo.Data.BaseEntity).IsAssignableFrom(type))
                {
                    // Only hits are cached; a name that matches nothing repeats the scan of every
                    // loaded assembly on each call.
                    _entityTypeCache[entityTypeName] = type;
                    return type;
                }
            }
            catch
            {
                // Ignore assemblies that can't be searched
            }
        }

        // Null makes CanHandle return false.
        return null;
    }

    #endregion


}
