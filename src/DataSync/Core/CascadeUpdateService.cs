/*
 * Propagates a change in one stored entity to every other entity type whose properties copy data
 * from it. The first construction scans loaded assemblies with reflection and builds a
 * process-wide map from each source collection to the entity types, and the reference fields, that
 * carry cascading denormalized attributes. TriggerCascadeUpdatesAsync looks up the changed
 * collection in that map and queries each dependent MongoDB collection for documents whose
 * reference field equals the changed id. Each match is reloaded, has its denormalized fields
 * repopulated, is saved, and then triggers its own cascade one level deeper. Recursion is bounded
 * by a depth limit, a per-branch visited set and a locked process-wide in-progress set, and the
 * results form a tree of AffectedEntity records.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Restme;
using TorroZo.Data.Repositories.Restme;
using TorroZo.Services.Restme;
using System.Reflection;
using MongoDB.Bson;
using MongoDB.Driver;

namespace TorroZo.Services.DataSync.Core;

/// <summary>
/// Service for handling cascade updates when entities change.
/// Automatically updates dependent entities that have [DenormalizedField] attributes referencing updated entities.
/// </summary>
public class CascadeUpdateService
{
    /// <summary>
    /// Maps a source collection name to the entity types that copy fields from it. Because it is
    /// static, it is filled once per process and shared by every instance. It is written only by
    /// InitializeDependencyCache under _cacheLock and afterwards read without a lock.
    /// </summary>
    private static readonly Dictionary<string, List<DependentEntityInfo>> _dependencyCache = new();
    /// <summary>
    /// Holds "Type:Id" keys that are being cascaded anywhere in the process, guarded by
    /// _updateLock. A concurrent trigger for the same key returns early with UpdateInProgress
    /// instead of running a second pass.
    /// </summary>
    private static readonly HashSet<string> _updatesInProgress = new(); // Prevent circular dependencies
    private static readonly object _updateLock = new object();
    private static readonly object _cacheLock = new object();
    /// <summary>
    /// Set after the first scan even if that scan logged errors, so a failed or partial scan is not
    /// retried for the life of the process.
    /// </summary>
    private static bool _cacheInitialized;
    private readonly ILogger<CascadeUpdateService> _logger;
    private readonly DataPopulationService _dataPopulationService;
    private readonly DataPopulationRepository _repository;
    /// <summary>
    /// Depth at which TriggerCascadeUpdatesAsync stops. With the default of 5, calls at depths 0
    /// through 4 do work and a call at depth 5 returns at once.
    /// </summary>
    private readonly int _maxCascadeDepth;

    public CascadeUpdateService(
        ILogger<CascadeUpdateService> logger,
        DataPopulationService dataPopulationService,
        DataPopulationRepository repository,
        int maxCascadeDepth = 5)
    {
        _logger = logger;
        _dataPopulationService = dataPopulationService;
        _repository = repository;
        _maxCascadeDepth = maxCascadeDepth;
        
        // Initialize dependency cache on first use
        lock (_cacheLock)
        {
            // The flag is checked inside the lock because AnalyzeEntityDependencies appends to the
            // cache. Two constructors scanning at the same time would otherwise register every
            // dependent type twice and double each cascade.
            if (!_cacheInitialized)
            {
                InitializeDependencyCache();
                _cacheInitialized = true;
            }
        }
    }

    /// <summary>
    /// Trigger cascade updates when an entity changes
    /// </summary>
    /// <param name="updatedEntityType">The type of entity that was updated</param>
    /// <param name="updatedEntityId">The ID of the entity that was updated</param>
    /// <param name="sourceCollectionName">The collection name of the updated entity</param>
    /// <param name="cascadeDepth">Current cascade depth to prevent infinite loops</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Cascade update result</returns>
    public async Task<CascadeUpdateResult> TriggerCascadeUpdatesAsync(
        string updatedEntityType, 
        string updatedEntityId, 
        string sourceCollectionName,
        int cascadeDepth = 0,
        HashSet<string>? visitedEntities = null,
        CancellationToken cancellationToken = default)
    {
        // Built up front so that every early return still carries the source and depth. Success
        // stays false unless the method reaches its end or finds no dependents.
        var result = new CascadeUpdateResult
        {
            SourceEntityType = updatedEntityType,
            SourceEntityId = updatedEntityId,
            SourceCollectionName = sourceCollectionName,
            CascadeDepth = cascadeDepth
        };

        // Any exception, including the ones rethrown by UpdateDependentEntitiesAsync, becomes
        // ErrorMessage on a result with Success false, so callers get a result rather than an
        // exception. Entities already processed before the failure remain in AffectedEntities.
        try
        {
            // Initialize visited entities set if null
            visitedEntities ??= new HashSet<string>();
            // Nested calls build this key from typeof(T).Name, for example "Order:42". A top-level
            // key therefore matches nested keys only when the caller passes the same class name as
            // updatedEntityType.
            var updateKey = $"{updatedEntityType}:{updatedEntityId}";
            
            // Check cascade depth limit
            if (cascadeDepth >= _maxCascadeDepth)
            {
                // Example with the default limit: the root runs at depth 0, so the fifth level of
                // dependents, at depth 5, is not processed.
                _logger.LogWarning("Maximum cascade depth {MaxDepth} reached for {EntityType} {EntityId}. Stopping cascade.",
                    _maxCascadeDepth, updatedEntityType, updatedEntityId);
                result.StoppedReason = "MaxDepthReached";
                return result;
            }

            // Check if this update is already in progress (circular dependency detection)
            if (visitedEntities.Contains(updateKey))
            {
                // visitedEntities holds only the ancestors on this branch, because each nested
                // call receives a copy. A chain A→B→A stops here, but one entity reached through
                // two sibling branches is processed in both.
                _logger.LogWarning("Circular dependency detected for {EntityType} {EntityId}. Stopping cascade to prevent infinite loop.",
                    updatedEntityType, updatedEntityId);
                result.StoppedReason = "CircularDependencyDetected";
                return result;
            }

            // Add to visited entities to prevent circular dependencies
            visitedEntities.Add(updateKey);

            // This lock guards a check-and-add on process-wide state shared across requests and
            // threads. It is held only for that step and never across an await.
            lock (_updateLock)
            {
                if (_updatesInProgress.Contains(updateKey))
                {
                    _logger.LogDebug("Update already in progress for {EntityType} {EntityId}. Skipping cascade.",
                        updatedEntityType, updatedEntityId);
                    result.StoppedReason = "UpdateInProgress";
                    return result;
                }
                _updatesInProgress.Add(updateKey);
            }

            // The finally block removes the key on every exit, including the no-dependents return
            // and exceptions, so the same entity can be cascaded again by a later change.
            try
            {
                _logger.LogInformation("Starting cascade updates for {EntityType} {EntityId} from collection '{Collection}' (depth: {Depth})",
                    updatedEntityType, updatedEntityId, sourceCollectionName, cascadeDepth);

                // Find entities that depend on the updated entity
                var dependentEntities = GetDependentEntities(sourceCollectionName);
                
                // A collection absent from the map counts as a successful cascade with no affected
                // entities.
                if (!dependentEntities.Any())
                {
                    _logger.LogDebug("No dependent entities found for collection '{Collection}'", sourceCollectionName);
                    result.Success = true;
                    return result;
                }

                _logger.LogInformation("Found {Count} dependent entity types for collection '{Collection}': {EntityTypes}",
                    dependentEntities.Count, sourceCollectionName, 
                    string.Join(", ", dependentEntities.Select(d => d.EntityType.Name)));

                // Process each dependent entity type
                foreach (var dependentEntity in dependentEntities)
                {
                    // Dependent types are awaited one after another in the order the scan added
                    // them to the cache. Each call receives the same visitedEntities set, so this
                    // call's own key is visible to every branch below it.
                    var affectedEntities = await UpdateDependentEntitiesAsync(
                        dependentEntity, 
                        updatedEntityId, 
                        cascadeDepth,
                        visitedEntities,
                        cancellationToken);
                    
                    result.AffectedEntities.AddRange(affectedEntities);
                }

                // Success describes the traversal, not the individual entities. Per-entity
                // failures show up only as AffectedEntity entries with Success false.
                result.Success = true;
                _logger.LogInformation("Cascade updates completed for {EntityType} {EntityId}. Affected {Count} entities.",
                    updatedEntityType, updatedEntityId, result.AffectedEntities.Count);
            }
            finally
            {
                lock (_updateLock)
                {
                    _updatesInProgress.Remove(updateKey);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error during cascade updates for {EntityType} {EntityId}", updatedEntityType, updatedEntityId);
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Update all entities that depend on a changed entity
    /// </summary>
    private async Task<List<AffectedEntity>> UpdateDependentEntitiesAsync(
        DependentEntityInfo dependentEntity,
        string referencedEntityId,
        int cascadeDepth,
        HashSet<string> visitedEntities,
        CancellationToken cancellationToken)
    {
        var affectedEntities = new List<AffectedEntity>();
        
        // Query failures are logged and rethrown, which aborts the remaining dependent types for
        // this trigger and ends in the caller's catch. Failures on individual entities inside the
        // loop are recorded instead, so one bad entity does not stop its siblings.
        try
        {
            _logger.LogDebug("Processing dependent entity {EntityType} in collection '{Collection}'", 
                dependentEntity.EntityType.Name, dependentEntity.CollectionName);

            // Find all entities that reference the updated entity
            var referencingEntityIds = await FindReferencingEntitiesAsync(
                dependentEntity, 
                referencedEntityId, 
                cancellationToken);

            if (!referencingEntityIds.Any())
            {
                _logger.LogDebug("No referencing entities found for {EntityType} referencing ID {ReferencedId}",
                    dependentEntity.EntityType.Name, referencedEntityId);
                return affectedEntities;
            }

            _logger.LogInformation("Found {Count} {EntityType} entities referencing ID {ReferencedId}",
                referencingEntityIds.Count, dependentEntity.EntityType.Name, referencedEntityId);

            // Add prominent logging for which entities are being rippled
            var entityPreview = referencingEntityIds.Take(10).ToList();
            // Example: with 25 ids, the first 10 are joined and followed by "... and 15 more";
            // with 10 or fewer, all of them are listed.
            var previewString = referencingEntityIds.Count > 10 
                ? $"{string.Join(", ", entityPreview)}... and {referencingEntityIds.Count - 10} more"
                : string.Join(", ", referencingEntityIds);

            _logger.LogInformation("🔄 Ripple update: Processing {Count} {EntityType} entities with IDs: [{EntityIds}]",
                referencingEntityIds.Count, dependentEntity.EntityType.Name, previewString);

            // Update each referencing entity
            foreach (var entityId in referencingEntityIds)
            {
                try
                {
                    // cascadeDepth + 1 becomes the depth of the nested trigger for this entity. A
                    // root call at depth 0 therefore runs its dependents' cascades at depth 1.
                    var updatedEntity = await UpdateSingleEntityWithCascadeAsync(
                        dependentEntity.EntityType, 
                        dependentEntity.CollectionName, 
                        entityId, 
                        cascadeDepth + 1,
                        visitedEntities,
                        cancellationToken);

                    // A null result means the repository did not find the id, and such ids are
                    // left out of the result list.
                    if (updatedEntity != null)
                    {
                        affectedEntities.Add(updatedEntity);
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error updating dependent entity {EntityType} with ID {EntityId}",
                        dependentEntity.EntityType.Name, entityId);
                    
                    affectedEntities.Add(new AffectedEntity
                    {
                        EntityType = dependentEntity.EntityType.Name,
                        EntityId = entityId,
                        CollectionName = dependentEntity.CollectionName,
                        Success = false,
                        ErrorMessage = ex.Message
                    });
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing dependent entity {EntityType}", dependentEntity.EntityType.Name);
            throw;
        }

        return affectedEntities;
    }

    /// <summary>
    /// Update a single entity and trigger cascade updates for its dependents
    /// </summary>
    private async Task<AffectedEntity?> UpdateSingleEntityWithCascadeAsync(
        Type entityType, 
        string collectionName, 
        string entityId, 
        int cascadeDepth,
        HashSet<string> visitedEntities,
        CancellationToken cancellationToken)
    {
        try
        {
            // Reflection is used because the repository and population service need a compile-time
            // T while the dependent type is known only as a runtime Type. All scanned types are
            // BaseEntity subclasses, which satisfies the method's constraint.
            _logger.LogDebug("Updating {EntityType} with ID {EntityId} due to cascade", entityType.Name, entityId);

            // Use reflection to call the generic update method
            var updateMethod = typeof(CascadeUpdateService).GetMethod(nameof(UpdateEntityGenericAsync), 
                BindingFlags.NonPublic | BindingFlags.Instance)?.MakeGenericMethod(entityType);

            if (updateMethod == null)
            {
                throw new InvalidOperationException($"Could not create generic method for type {entityType.Name}");
            }

            // The argument array must follow UpdateEntityGenericAsync's parameter order exactly:
            // id, collection, next depth, visited set, token.
            var result = await (Task<AffectedEntity?>)updateMethod.Invoke(this, new object[] { entityId, collectionName, cascadeDepth, visitedEntities, cancellationToken })!;
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in cascade update for {EntityType} with ID {EntityId}", entityType.Name, entityId);
            // Any failure here is reported as a failed AffectedEntity rather than thrown, so the
            // caller's loop continues.
            return new AffectedEntity
            {
                EntityType = entityType.Name,
                EntityId = entityId,
                CollectionName = collectionName,
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Generic method to update an entity and trigger cascade updates
    /// </summary>
    private async Task<AffectedEntity?> UpdateEntityGenericAsync<T>(
        string entityId, 
        string collectionName, 
        int nextCascadeDepth,
        HashSet<string> visitedEntities,
        CancellationToken cancellationToken) where T : BaseEntity
    {
        // The steps run in order: reload, repopulate the denormalized fields from their sources,
        // save, and only then recurse. A save that returns false leaves this entity's own
        // dependents untouched.
        try
        {
            // Get the entity
            var entity = await _repository.GetEntityByIdAsync<T>(entityId);
            // A document that disappears between the reference query and this load is only logged,
            // and the caller drops the null.
            if (entity == null)
            {
                _logger.LogWarning("Entity {EntityType} with ID {EntityId} not found", typeof(T).Name, entityId);
                return null;
            }

            // Update denormalized fields
            await _dataPopulationService.PopulateDenormalizedFieldsAsyncGeneric<T>(entity);
            
            // Save the updated entity
            var success = await _repository.UpdateEntityAsync(entity);

            var affected = new AffectedEntity
            {
                EntityType = typeof(T).Name,
                EntityId = entityId,
                CollectionName = collectionName,
                Success = success,
                ErrorMessage = success ? null : "Update operation returned false"
            };

            // The visited set is copied for the nested call. Keys added deeper in this branch
            // therefore never hide entities from sibling branches, while ancestors still block
            // cycles.
            if (success)
            {
                _logger.LogInformation("✅ Cascade update completed: {EntityType} with ID {EntityId} synchronized successfully", 
                    typeof(T).Name, entityId);

                // Trigger cascade updates for this entity's dependents with visited entities context
                var nestedResult = await TriggerCascadeUpdatesAsync(
                    typeof(T).Name, 
                    entityId, 
                    collectionName, 
                    nextCascadeDepth,
                    new HashSet<string>(visitedEntities),
                    cancellationToken);

                // The nested result's list is hung under this entity, building a tree. Only the
                // list is kept; the nested Success, ErrorMessage and StoppedReason are not copied,
                // and this entity's Success reflects only its own save.
                affected.NestedAffectedEntities = nestedResult.AffectedEntities;
            }
            else
            {
                _logger.LogWarning("❌ Cascade update failed: {EntityType} with ID {EntityId} could not be synchronized", 
                    typeof(T).Name, entityId);
            }

            return affected;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating {EntityType} with ID {EntityId}", typeof(T).Name, entityId);
            return new AffectedEntity
            {
                EntityType = typeof(T).Name,
                EntityId = entityId,
                CollectionName = collectionName,
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Find entities that reference a specific entity ID through denormalized fields
    /// </summary>
    private async Task<List<string>> FindReferencingEntitiesAsync(
        DependentEntityInfo dependentEntity, 
        string referencedEntityId,
        CancellationToken cancellationToken)
    {
        // One query runs per denormalized field taken from the changed collection, and the matches
        // are merged.
        var referencingEntityIds = new List<string>();
        
        try
        {
            // For each denormalized field that references this entity type
            foreach (var denormField in dependentEntity.DenormalizedFields)
            {
                var matchingEntityIds = await FindEntitiesByReferenceFieldAsync(
                    dependentEntity.CollectionName,
                    denormField.ReferenceFieldName,
                    referencedEntityId,
                    cancellationToken);
                
                referencingEntityIds.AddRange(matchingEntityIds);
            }

            // Distinct removes ids matched through several fields. If a document refers to the
            // same source through two fields, it is updated only once.
            return referencingEntityIds.Distinct().ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error finding referencing entities for {EntityType}", dependentEntity.EntityType.Name);
            throw;
        }
    }

    /// <summary>
    /// Find entities by a specific reference field value
    /// </summary>
    private async Task<List<string>> FindEntitiesByReferenceFieldAsync(
        string collectionName, 
        string referenceFieldName, 
        string referenceValue,
        CancellationToken cancellationToken)
    {
        try
        {
            // Create a simple filter to find entities with the reference field value  
            var collection = _repository.DbCentre.GetBsonCollection(collectionName);
            
            // This is a plain BSON equality on the named field against a string. Documents storing
            // the reference as an ObjectId or another BSON type do not equal a string value and
            // are not returned.
            var filter = Builders<MongoDB.Bson.BsonDocument>.Filter.Eq(referenceFieldName, referenceValue);

            var documents = await collection.Find(filter).ToListAsync(cancellationToken);
            
            // Each _id is turned into a string with BsonValue.ToString, so an ObjectId becomes its
            // hex text. Documents without _id, or with an empty id string, are skipped.
            return documents
                .Where(doc => doc.Contains("_id"))
                .Select(doc => doc["_id"].ToString())
                .Where(id => !string.IsNullOrEmpty(id))
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error querying collection {Collection} for reference field {Field} = {Value}",
                collectionName, referenceFieldName, referenceValue);
            
            throw;
        }
    }

    /// <summary>
    /// Get entities that depend on changes in a specific collection
    /// </summary>
    private List<DependentEntityInfo> GetDependentEntities(string sourceCollectionName)
    {
        // Returns the cached list itself. Names must match FromCollection exactly, because the
        // dictionary uses the default case-sensitive string comparer, and an unknown name yields a
        // new empty list.
        if (_dependencyCache.TryGetValue(sourceCollectionName, out var dependents))
        {
            return dependents;
        }

        return new List<DependentEntityInfo>();
    }

    /// <summary>
    /// Initialize the dependency cache by scanning all entity types
    /// </summary>
    private void InitializeDependencyCache()
    {
        // Failures are caught per assembly, per type and overall, so construction never fails
        // because of scanning. A failure can instead leave the map partial or empty.
        try
        {
            _logger.LogInformation("Initializing cascade dependency cache...");

            // Get all entity types from relevant assemblies
            var assemblies = GetRelevantAssemblies();
            var entityTypes = new List<Type>();

            foreach (var assembly in assemblies)
            {
                try
                {
                    // Only concrete classes derived from BaseEntity that carry a DbCollection
                    // attribute are analysed. Other classes with denormalized attributes never
                    // appear in the map.
                    var types = assembly.GetTypes()
                        .Where(type => type.IsClass && 
                                      !type.IsAbstract && 
                                      type.IsSubclassOf(typeof(BaseEntity)) &&
                                      type.GetCustomAttribute<TorroZo.Data.DbCollectionAttribute>() != null)
                        .ToList();
                    
                    entityTypes.AddRange(types);
                }
                catch (Exception ex)
                {
                    // If GetTypes throws, for example because a dependency fails to load, that
                    // whole assembly is skipped.
                    _logger.LogWarning(ex, "Error scanning assembly {AssemblyName}", assembly.FullName);
                }
            }

            _logger.LogInformation("Found {Count} entity types to analyze for dependencies", entityTypes.Count);

            // Analyze each entity type for denormalized fields
            foreach (var entityType in entityTypes)
            {
                try
                {
                    AnalyzeEntityDependencies(entityType);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error analyzing dependencies for entity {EntityType}", entityType.Name);
                }
            }

            _logger.LogInformation("Dependency cache initialized with {Count} source collections", _dependencyCache.Count);
            
            // Log the dependency map for debugging
            foreach (var kvp in _dependencyCache)
            {
                _logger.LogDebug("Collection '{Collection}' has {Count} dependent entities: {DependentTypes}",
                    kvp.Key, kvp.Value.Count, 
                    string.Join(", ", kvp.Value.Select(d => d.EntityType.Name)));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error initializing dependency cache");
        }
    }

    /// <summary>
    /// Analyze an entity type to find its denormalized field dependencies
    /// </summary>
    private void AnalyzeEntityDependencies(Type entityType)
    {
        var entityCollectionAttribute = entityType.GetCustomAttribute<TorroZo.Data.DbCollectionAttribute>();
        if (entityCollectionAttribute == null) return;

        var entityCollectionName = entityCollectionAttribute.CollectionName;
        var denormalizedFields = new List<DenormalizedFieldInfo>();

        // Find properties with [DenormalizedField] attributes
        var properties = entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance);

        foreach (var property in properties)
        {
            // A property with both attributes contributes two entries. An attribute whose
            // CascadeUpdate is false contributes nothing, so changes to its source never reach
            // this property.
            var denormalizedFieldAttr = property.GetCustomAttribute<DenormalizedFieldAttribute>();
            var denormalizedCollectionAttr = property.GetCustomAttribute<DenormalizedCollectionAttribute>();

            if (denormalizedFieldAttr is { CascadeUpdate: true })
            {
                // Without ReferenceKey, the queried field is FromField, or the property's own name
                // when FromField is null. With ReferenceKey, the property parsed from the key is
                // mapped to its stored field name through GetFieldName.
                denormalizedFields.Add(new DenormalizedFieldInfo
                {
                    PropertyName = property.Name,
                    SourceCollectionName = denormalizedFieldAttr.FromCollection,
                    ReferenceFieldName = denormalizedFieldAttr.ReferenceKey == null ? denormalizedFieldAttr.FromField ?? property.Name
                        : TorroZo.Restme.MongoDb.MongoDbCentre.GetFieldName(entityType, DenormalizedAttribute.ParseReferenceKey(denormalizedFieldAttr.ReferenceKey).property),
                    IsKeyField = denormalizedFieldAttr.IsDenormalizedKey
                });
            }

            if (denormalizedCollectionAttr is { CascadeUpdate: true })
            {
                // ReferencedByProperty is used directly as the queried document field, without
                // mapping it to a stored field name.
                denormalizedFields.Add(new DenormalizedFieldInfo
                {
                    PropertyName = property.Name,
                    SourceCollectionName = denormalizedCollectionAttr.FromCollection,
                    ReferenceFieldName = denormalizedCollectionAttr.ReferencedByProperty,
                    IsKeyField = false
                });
            }
        }

        // Group dependencies by source collection
        var groupedDependencies = denormalizedFields.GroupBy(f => f.SourceCollectionName);

        foreach (var group in groupedDependencies)
        {
            var sourceCollection = group.Key;
            
            // Entries accumulate across entity types, so one key can list several dependent types.
            if (!_dependencyCache.ContainsKey(sourceCollection))
            {
                _dependencyCache[sourceCollection] = new List<DependentEntityInfo>();
            }

            _dependencyCache[sourceCollection].Add(new DependentEntityInfo
            {
                EntityType = entityType,
                CollectionName = entityCollectionName,
                DenormalizedFields = group.ToList()
            });
        }
    }

    /// <summary>
    /// Get relevant assemblies to scan for entity types
    /// </summary>
    private static List<Assembly> GetRelevantAssemblies()
    {
        var assemblies = new List<Assembly>();

        try
        {
            // Get all loaded TorroZo assemblies
            var loadedAssemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => 
                {
                    // Matching is by substring of the full assembly name. Any name containing
                    // "Test" or "Migrations" is excluded, and dynamic assemblies are skipped as
                    // well.
                    var assemblyName = assembly.FullName ?? "";
                    return assemblyName.Contains("TorroZo") && 
                           !assemblyName.Contains("Test") &&
                           !assemblyName.Contains("Migrations") &&
                           !assembly.IsDynamic;
                })
                .ToList();

            assemblies.AddRange(loadedAssemblies);

            // Try to load specific assemblies that might not be loaded yet
            var assemblyNames = new[]
            {
                "TorroZo.Common",
                "TorroZo.Services", 
                "TorroZo.Data"
            };

            foreach (var assemblyName in assemblyNames)
            {
                try
                {
                    // Load by simple name returns the loaded instance when the assembly is already
                    // in the domain, so the Contains check stops duplicates from the first pass.
                    // Names that fail to load are ignored.
                    var assembly = Assembly.Load(assemblyName);
                    if (!assemblies.Contains(assembly))
                    {
                        assemblies.Add(assembly);
                    }
                }
                catch
                {
                    // Assembly might not be available, continue
                }
            }
        }
        catch (Exception)
        {
            // If all else fails, just use the current assembly
            assemblies.Add(Assembly.GetExecutingAssembly());
        }

        return assemblies;
    }
}

/// <summary>
/// Information about entities that depend on a source collection
/// </summary>
public class DependentEntityInfo
{
    /// <summary>
    /// The runtime type used to close UpdateEntityGenericAsync for each referencing document.
    /// </summary>
    public Type EntityType { get; set; } = null!;
    /// <summary>
    /// The collection queried for referencing ids, and the collection recorded on each
    /// AffectedEntity.
    /// </summary>
    public string CollectionName { get; set; } = "";
    /// <summary>
    /// Holds only the fields whose source is the cache key this entry is stored under.
    /// </summary>
    public List<DenormalizedFieldInfo> DenormalizedFields { get; set; } = new();
}

/// <summary>
/// Information about a denormalized field dependency
/// </summary>
public class DenormalizedFieldInfo
{
    public string PropertyName { get; set; } = "";
    public string SourceCollectionName { get; set; } = "";
    /// <summary>
    /// The document field whose value is compared with the changed entity's id.
    /// </summary>
    public string ReferenceFieldName { get; set; } = "";
    /// <summary>
    /// Copied from IsDenormalizedKey on field attributes, and always false for collection
    /// attributes.
    /// </summary>
    public bool IsKeyField { get; set; }
}

/// <summary>
/// Result of a cascade update operation
/// </summary>
public class CascadeUpdateResult
{
    public string SourceEntityType { get; set; } = "";
    public string SourceEntityId { get; set; } = "";
    public string SourceCollectionName { get; set; } = "";
    public List<AffectedEntity> AffectedEntities { get; set; } = new();
    /// <summary>
    /// True when the traversal finished or found no dependents. False for every stopped reason and
    /// after an exception.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// The depth at which this call ran; zero for a top-level trigger unless the caller passes
    /// another value.
    /// </summary>
    public int CascadeDepth { get; set; }
    /// <summary>
    /// Set to MaxDepthReached, CircularDependencyDetected or UpdateInProgress on an early return,
    /// and null otherwise.
    /// </summary>
    public string? StoppedReason { get; set; }
}

/// <summary>
/// Information about an entity affected by cascade updates
/// </summary>
public class AffectedEntity
{
    public string EntityType { get; set; } = "";
    public string EntityId { get; set; } = "";
    public string CollectionName { get; set; } = "";
    /// <summary>
    /// False when the save returned false or an exception was caught while updating this entity.
    /// </summary>
    public bool Success { get; set; }
    public string? ErrorMessage { get; set; }
    /// <summary>
    /// The affected entities of this entity's own nested cascade, which forms a tree. The list is
    /// empty when the save failed, when the nested call stopped early, or when there were no
    /// dependents.
    /// </summary>
    public List<AffectedEntity> NestedAffectedEntities { get; set; } = new();
}
