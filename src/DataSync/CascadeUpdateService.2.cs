/*
 * Propagates a change in one MongoDB collection to the entity types whose properties are marked as
 * denormalized copies from that collection. On first construction, reflection over the loaded
 * TorroZo assemblies builds a static map from each source collection name to its dependent entity
 * types and their denormalized fields. TriggerCascadeUpdatesAsync looks up that map.
 * UpdateDependentEntitiesAsync then lists the dependent documents that carry a cascading field,
 * refreshes each one through DataPopulationService.RefreshEntityAsync and recurses with the
 * dependent collection as the new source. A depth limit, a per-tree visited set and a process-wide
 * in-progress set bound the recursion, and results are gathered into a tree of AffectedEntity
 * records.
 */
using Microsoft.Extensions.Logging;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.Reflection;
using TorroZo.Restme.MongoDb;
using TorroZo.Services.Sync;
using TorroZo.Services.Platform.Restme;
using TorroZo.Data;
using TorroZo.Data.Platform.Restme;

namespace TorroZo.Services.DataSync;

/// <summary>
/// Service responsible for triggering cascade updates when source data changes.
/// Automatically identifies and updates entities that have denormalized fields pointing to the changed data.
/// Uses extensible approach to find ALL entities (DataConfig + code-generated) at startup.
/// </summary>
public class CascadeUpdateService<T> where T : TorroZo.Data.DbCentre
{
    private readonly ILogger<CascadeUpdateService<T>> _logger;
    private readonly DataPopulationService<T> _dataPopulationService;
    private readonly DataPopulationRepository<T> _repository;
    /// <summary>
    /// Depth limit checked at the top of TriggerCascadeUpdatesAsync; the constructor defaults it to
    /// 5.
    /// </summary>
    private readonly int _maxCascadeDepth;

    // Cache for discovered dependencies - initialized once at startup
    private static readonly Dictionary<string, List<DependentEntityInfo>> _dependencyCache = new();
    /// <summary>
    /// Holds keys of the form "TypeName:Id" for cascades that are running right now. Being static,
    /// it is shared by every instance of the same closed CascadeUpdateService&lt;T&gt;, as is the
    /// dependency cache above. This stops two concurrent requests from cascading the same entity at
    /// once. Only accessed under _updateLock.
    /// </summary>
    private static readonly HashSet<string> _updatesInProgress = new();
    private static readonly object _updateLock = new object();
    /// <summary>
    /// Serialises only the filling of the dependency cache in the constructor; GetDependentEntities
    /// reads the cache without taking this lock.
    /// </summary>
    private static readonly object _cacheLock = new object();

    /// <summary>
    /// The injected repository serves both typed entity access and raw MongoDB queries, and the
    /// population service performs the refreshes; maxCascadeDepth bounds every cascade started
    /// through this instance.
    /// </summary>
    public CascadeUpdateService(
        ILogger<CascadeUpdateService<T>> logger,
        DataPopulationService<T> dataPopulationService,
        DataPopulationRepository<T> repository,
        int maxCascadeDepth = 5)
    {
        _logger = logger;
        _dataPopulationService = dataPopulationService;
        _repository = repository;
        _maxCascadeDepth = maxCascadeDepth;

        // Initialize dependency cache once at startup
        lock (_cacheLock)
        {
            // An empty cache is taken to mean initialization has not happened. A scan that finds
            // no denormalized fields also leaves it empty, so that scan is repeated by each later
            // construction.
            if (!_dependencyCache.Any())
            {
                InitializeDependencyCache();
            }
        }
    }

    /// <summary>
    /// Triggers cascade updates for all entities that are dependent on the updated entity
    /// </summary>
    public async Task<CascadeUpdateResult> TriggerCascadeUpdatesAsync(
        string updatedEntityType,
        string updatedEntityId,
        string sourceCollectionName,
        int cascadeDepth = 0,
        HashSet<string>? visitedEntities = null,
        CancellationToken cancellationToken = default)
    {
        // The result is returned on every path, so callers read the outcome from StoppedReason,
        // Success and ErrorMessage rather than from exceptions. Only the no-dependents path and a
        // completed loop set Success to true.
        var result = new CascadeUpdateResult
        {
            SourceEntityType = updatedEntityType,
            SourceEntityId = updatedEntityId,
            SourceCollectionName = sourceCollectionName,
            CascadeDepth = cascadeDepth
        };

        try
        {
            // Initialize visited entities set to track circular dependencies
            visitedEntities ??= new HashSet<string>();
            // Pairs the type name with the ID, e.g. "Order:42", so the same ID in different entity
            // types is tracked separately; the key serves both the visited set and the in-progress
            // set.
            var updateKey = $"{updatedEntityType}:{updatedEntityId}";

            // Stop if the maximum depth is reached or we've seen this entity before
            if (cascadeDepth >= _maxCascadeDepth)
            {
                // Trace with the default limit of 5: the caller starts at depth 0 and each
                // refreshed dependent is cascaded at depth + 1. Refreshes therefore happen at
                // depths 1 to 5, and the nested call made at depth 5 returns here without doing
                // anything.
                _logger.LogWarning("Maximum cascade depth {MaxDepth} reached for {EntityType} {EntityId}. Stopping cascade.",
                    _maxCascadeDepth, updatedEntityType, updatedEntityId);
                result.StoppedReason = "MaxDepthReached";
                return result;
            }

            // The top-level call creates the visited set, and UpdateDependentEntitiesAsync passes
            // the same instance down. An entity already cascaded anywhere earlier in this tree,
            // not only on the current path, ends the branch here. Entries are never removed.
            if (visitedEntities.Contains(updateKey))
            {
                _logger.LogWarning("Circular dependency detected for {EntityType} {EntityId}. Stopping cascade to prevent infinite loop.",
                    updatedEntityType, updatedEntityId);
                result.StoppedReason = "CircularDependencyDetected";
                return result;
            }

            // Mark this entity as visited
            visitedEntities.Add(updateKey);

            // Prevent concurrent updates to the same entity
            lock (_updateLock)
            {
                // Check and add happen inside one lock so two concurrent cascades cannot both pass
                // the check for the same key; the depth and visited checks above use only per-call
                // state.
                if (_updatesInProgress.Contains(updateKey))
                {
                    _logger.LogDebug("Update already in progress for {EntityType} {EntityId}. Skipping cascade.",
                        updatedEntityType, updatedEntityId);
                    result.StoppedReason = "UpdateInProgress";
                    return result;
                }
                // From here on the key must be released again, which is why the work below sits in
                // a try whose finally removes it.
                _updatesInProgress.Add(updateKey);
            }

            try
            {
                _logger.LogInformation("Starting cascade updates for {EntityType} {EntityId} from collection '{Collection}' (depth: {Depth})",
                    updatedEntityType, updatedEntityId, sourceCollectionName, cascadeDepth);

                // Find all entity types that depend on this collection
                var dependentEntities = GetDependentEntities(sourceCollectionName);
            // GetDependentEntities returns an empty list for unknown collection names, so a
            // collection missing from the cache is treated as a leaf and reported as success.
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
                // Dependent types are processed one after another. If UpdateDependentEntitiesAsync
                // rethrows a query failure, the remaining types are skipped and results already
                // added stay in the result. The outer catch then records the error, and Success is
                // not set to true.
                var affectedEntities = await UpdateDependentEntitiesAsync(
                    dependentEntity, updatedEntityId, cascadeDepth, visitedEntities, cancellationToken);
                result.AffectedEntities.AddRange(affectedEntities);
            }

            result.Success = true;
            _logger.LogInformation("Cascade updates completed for {EntityType} {EntityId}. Affected {Count} entities.",
                updatedEntityType, updatedEntityId, result.AffectedEntities.Count);
            }
            finally
            {
                // Remove from in-progress set
                lock (_updateLock)
                {
                    // Runs on success and failure alike; a leftover key would make every later
                    // cascade for that entity stop with UpdateInProgress.
                    _updatesInProgress.Remove(updateKey);
                }
            }
        }
        catch (Exception ex)
        {
            // The exception is not rethrown, so the caller learns of the failure only through
            // ErrorMessage; the in-progress key has already been released by the inner finally.
            _logger.LogError(ex, "Error during cascade updates for {EntityType} {EntityId}", 
                updatedEntityType, updatedEntityId);
            result.ErrorMessage = ex.Message;
        }

        return result;
    }

    /// <summary>
    /// Updates all dependent entities of a specific type that reference the updated entity
    /// by refreshing each referencing entity through the DataPopulationService
    /// </summary>
    private async Task<List<AffectedEntity>> UpdateDependentEntitiesAsync(
        DependentEntityInfo dependentEntity,
        string referencedEntityId,
        int cascadeDepth,
        HashSet<string> visitedEntities,
        CancellationToken cancellationToken)
    {
        // Holds one AffectedEntity per referencing ID, each possibly carrying its own nested
        // results, so the returned list forms one level of the cascade tree.
        var affectedEntities = new List<AffectedEntity>();

        try
        {
            _logger.LogDebug("Processing dependent entity {EntityType} in collection '{Collection}'",
                dependentEntity.EntityType.Name, dependentEntity.CollectionName);

            // Query ANY entities that have ANY denormalized fields from the updated collection
            // This supports cross-collection denormalized fields where any field can reference any other collection
            var referencingEntityIds = await FindEntitiesReferencingCollectionAsync(
                dependentEntity, cancellationToken);

            // An empty list ends this dependent type without recursion; TriggerCascadeUpdatesAsync
            // still counts it as success.
            if (!referencingEntityIds.Any())
            {
                _logger.LogDebug("No entities found in {EntityType} that reference the updated collection",
                    dependentEntity.EntityType.Name);
                return affectedEntities;
            }

            _logger.LogInformation("Found {Count} {EntityType} entities that reference the updated collection",
                referencingEntityIds.Count, dependentEntity.EntityType.Name);

            // Log all entity IDs with meaningful updates message
            var entityIdsToShow = referencingEntityIds.Take(10).ToList();
            // Only the first ten IDs are printed, e.g. 25 IDs show the first ten followed by "...
            // and 15 more".
            var idDisplay = referencingEntityIds.Count > 10
                ? $"{string.Join(", ", entityIdsToShow)}... and {referencingEntityIds.Count - 10} more"
                : string.Join(", ", referencingEntityIds);

            _logger.LogInformation("🔄 Ripple update: Processing {Count} {EntityType} entities with IDs: [{EntityIds}]",
                referencingEntityIds.Count, dependentEntity.EntityType.Name, idDisplay);

            // Refresh EACH entity that needs to update from the referenced collection
            foreach (var entityId in referencingEntityIds)
            {
                // Each ID has its own try, so a failing entity is recorded and the loop continues
                // with the next one.
                try
                {
                    // Refresh the entity through the DataPopulationService
                    var jobSubmitted = await SubmitCascadeDataSyncJobAsync(
                        dependentEntity.EntityType,
                        entityId,
                        cascadeDepth + 1,
                        cancellationToken);
                    
                    // Only a successful refresh leads to a nested cascade. The refreshed entity
                    // becomes the new source, and its own collection name selects the next level
                    // of dependents. The shared visited set is passed on, not copied.
                    if (jobSubmitted)
                    {
                        // The nested depth is cascadeDepth + 1, the same value used for the
                        // refresh and the recorded CascadeDepth, so the nested call's depth check
                        // sees the increased value.
                        var nestedResult = await TriggerCascadeUpdatesAsync(dependentEntity.EntityType.Name, entityId,
                            dependentEntity.CollectionName, cascadeDepth + 1, visitedEntities, cancellationToken);
                        affectedEntities.Add(new AffectedEntity
                        {
                            NestedAffectedEntities = nestedResult.AffectedEntities,
                            EntityType = dependentEntity.EntityType.Name,
                            EntityId = entityId,
                            CollectionName = dependentEntity.CollectionName,
                            Success = true,
                            CascadeDepth = cascadeDepth + 1
                        });
                    }
                    else
                    {
                        // False from SubmitCascadeDataSyncJobAsync means the refresh threw or
                        // could not be located. That method has already logged the details, so
                        // only a generic message is recorded and no nested cascade happens.
                        affectedEntities.Add(new AffectedEntity
                        {
                            EntityType = dependentEntity.EntityType.Name,
                            EntityId = entityId,
                            CollectionName = dependentEntity.CollectionName,
                            Success = false,
                            ErrorMessage = "Cascade DataSync refresh failed",
                            CascadeDepth = cascadeDepth + 1
                        });
                    }
                }
                catch (Exception ex)
                {
                    // Records the failure for this ID and skips any nested cascade for it.
                    _logger.LogError(ex, "Error submitting cascade update job for {EntityType} with ID {EntityId}",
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
            // Query failures from FindEntitiesReferencingCollectionAsync arrive here and are
            // rethrown, so TriggerCascadeUpdatesAsync stops and reports the message.
            _logger.LogError(ex, "Error processing dependent entity {EntityType}", dependentEntity.EntityType.Name);
            throw;
        }

        return affectedEntities;
    }

    /// <summary>
    /// Updates a single entity with populated denormalized fields
    /// </summary>
    private async Task<AffectedEntity> UpdateSingleEntityWithCascadeAsync(
        Type entityType,
        string collectionName,
        string entityId,
        int nextCascadeDepth,
        HashSet<string> visitedEntities,
        CancellationToken cancellationToken)
    {
        // Dispatches to UpdateEntityGenericAsync closed over the runtime entity type, because the
        // repository and population calls there need a compile-time type parameter.
        try
        {
            _logger.LogDebug("Updating {EntityType} with ID {EntityId} due to cascade", 
                entityType.Name, entityId);

            // Use reflection to call the generic method with the correct type
            var method = typeof(CascadeUpdateService<T>)
                .GetMethod(nameof(UpdateEntityGenericAsync), BindingFlags.NonPublic | BindingFlags.Instance)?
                .MakeGenericMethod(entityType);

            // GetMethod finds the private instance method by name. MakeGenericMethod throws rather
            // than returning null when entityType does not meet the BaseEntity constraint, and
            // that exception lands in the catch below.
            if (method == null)
            {
                throw new InvalidOperationException($"Could not create generic method for type {entityType.Name}");
            }

            // The argument array must match UpdateEntityGenericAsync's parameter order exactly, or
            // Invoke throws; a missing entity comes back as null rather than as a failed record.
            var task = (Task<AffectedEntity?>)method.Invoke(this, new object[] { entityId, collectionName, nextCascadeDepth, visitedEntities, cancellationToken })!;
            return await task;
        }
        catch (Exception ex)
        {
            // Failures become a failed AffectedEntity instead of an exception, so a caller
            // handling many entities keeps going.
            _logger.LogError(ex, "Error in cascade update for {EntityType} with ID {EntityId}", 
                entityType.Name, entityId);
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
    /// Generic method to update a specific entity type
    /// </summary>
    private async Task<AffectedEntity?> UpdateEntityGenericAsync<T0>(
        string entityId,
        string collectionName,
        int nextCascadeDepth,
        HashSet<string> visitedEntities,
        CancellationToken cancellationToken) where T0 : BaseEntity
    {
        try
        {
            // Load, repopulate and save form one sequence: populating fills the denormalized
            // properties on the loaded instance, and UpdateEntityAsync writes that same instance
            // back.
            var entity = await _repository.GetEntityByIdAsync<T0>(entityId);
            // A missing document is reported as null rather than as a failure, and no cascade
            // follows.
            if (entity == null)
            {
                _logger.LogWarning("Entity {EntityType} with ID {EntityId} not found", typeof(T0).Name, entityId);
                return null;
            }

            await _dataPopulationService.PopulateDenormalizedFieldsAsyncGeneric(entity);
            // The boolean result decides both Success and whether the cascade continues below this
            // entity.
            var updateResult = await _repository.UpdateEntityAsync(entity);

            var affected = new AffectedEntity
            {
                EntityType = typeof(T0).Name,
                EntityId = entityId,
                CollectionName = collectionName,
                Success = updateResult,
                ErrorMessage = updateResult ? null : "Update operation returned false"
            };

            // If this entity was successfully updated, trigger cascade updates for it too
            if (updateResult)
            {
                _logger.LogInformation("✅ Cascade update completed: {EntityType} with ID {EntityId} synchronized successfully",
                    typeof(T0).Name, entityId);

                // Copies the visited set, so entities visited inside this nested cascade stay
                // invisible to sibling branches; only the path leading here is carried down.
                var nestedResults = await TriggerCascadeUpdatesAsync(
                    typeof(T0).Name,
                    entityId,
                    collectionName,
                    nextCascadeDepth,
                    new HashSet<string>(visitedEntities),
                    cancellationToken);
                affected.NestedAffectedEntities = nestedResults.AffectedEntities;
            }
            else
            {
                _logger.LogWarning("❌ Cascade update failed: {EntityType} with ID {EntityId} could not be synchronized",
                    typeof(T0).Name, entityId);
            }

            return affected;
        }
        catch (Exception ex)
        {
            // Any failure in loading, populating or saving yields a failed record, and no nested
            // cascade runs.
            _logger.LogError(ex, "Error updating {EntityType} with ID {EntityId}", typeof(T0).Name, entityId);
            return new AffectedEntity
            {
                EntityType = typeof(T0).Name,
                EntityId = entityId,
                CollectionName = collectionName,
                Success = false,
                ErrorMessage = ex.Message
            };
        }
    }

    /// <summary>
    /// Finds all entities whose denormalized reference fields hold the specified referenced entity ID
    /// </summary>
    private async Task<List<string>> FindReferencingEntitiesAsync(DependentEntityInfo dependentEntity, string referencedEntityId, CancellationToken cancellationToken)
    {
        // Unlike FindEntitiesReferencingCollectionAsync, this matches each reference field against
        // one concrete ID, so only documents pointing at that entity are returned.
        var referencingEntityIds = new List<string>();

        try
        {
            // For each denormalized field that references the updated collection
            foreach (var denormalizedField in dependentEntity.DenormalizedFields)
            {
                // Fields with CascadeUpdate false are skipped, so a dependent type whose fields
                // all opt out yields an empty list.
                if (!denormalizedField.CascadeUpdate)
                {
                    _logger.LogDebug("Skipping cascade update for field {PropertyName} in {EntityType} (CascadeUpdate = false)",
                        denormalizedField.PropertyName, dependentEntity.EntityType.Name);
                    continue;
                }

                _logger.LogDebug("Processing cascade update for field {PropertyName} in {EntityType} (CascadeUpdate = true)",
                    denormalizedField.PropertyName, dependentEntity.EntityType.Name);
                
                // Query entities in the dependent collection whose reference field matches the referenced entity ID
                var entitiesWithField = await FindEntitiesByReferenceFieldAsync(
                    dependentEntity.CollectionName,
                    denormalizedField.ReferenceFieldName,
                    referencedEntityId,
                    cancellationToken);
                
                referencingEntityIds.AddRange(entitiesWithField);
            }

            // Distinct removes IDs matched through more than one field, e.g. fields returning
            // {1,2} and {2,3} give {1,2,3}.
            return referencingEntityIds.Distinct().ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error finding referencing entities for {EntityType}", dependentEntity.EntityType.Name);
            // On failure, the IDs collected from earlier fields are returned instead of throwing,
            // so the caller may get a partial list.
            return referencingEntityIds;
        }
    }

    /// <summary>
    /// Finds ALL entities that have denormalized fields pointing to the updated collection.
    /// This supports cross-collection denormalized fields where ANY entity can reference ANY other collection.
    /// This method ignores the specific referenced entity ID and returns ALL entities that need to be updated.
    /// </summary>
    private async Task<List<string>> FindEntitiesReferencingCollectionAsync(DependentEntityInfo dependentEntity, CancellationToken cancellationToken)
    {
        // Collects IDs from every cascading field before they are merged.
        var referencingEntityIds = new List<string>();

        try
        {
            // For each denormalized field that references the updated collection
            foreach (var denormalizedField in dependentEntity.DenormalizedFields)
            {
                if (!denormalizedField.CascadeUpdate)
                {
                    _logger.LogDebug("Skipping cascade update for field {PropertyName} in {EntityType} (CascadeUpdate = false)",
                        denormalizedField.PropertyName, dependentEntity.EntityType.Name);
                    // An opted-out field contributes nothing, but other fields of the same entry
                    // are still queried.
                    continue;
                }

                _logger.LogDebug("Processing cascade update for field {PropertyName} in {EntityType} (CascadeUpdate = true)",
                    denormalizedField.PropertyName, dependentEntity.EntityType.Name);
                
                // Query ALL entities in the dependent collection that have this denormalized field
                // This ensures ALL relevant entities get updated, not just those pointing to specific reference values
                var allEntitiesWithField = await FindAllEntitiesWithDenormalizedFieldAsync(
                    dependentEntity.CollectionName,
                    denormalizedField.ReferenceFieldName,
                    cancellationToken);
                
                referencingEntityIds.AddRange(allEntitiesWithField);
            }

            // A document carrying two cascading fields from the same source is listed once, so it
            // is refreshed only once per dependent entry.
            return referencingEntityIds.Distinct().ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error finding entities referencing collection for {EntityType}", dependentEntity.EntityType.Name);
            // Rethrown, unlike in FindReferencingEntitiesAsync, so a failing collection query ends
            // the whole dependent type instead of quietly refreshing nothing.
            throw;
        }
    }
    /// <summary>
    /// Finds ALL entity IDs in the specified collection in which the given reference field exists.
    /// This supports cross-collection denormalized fields where ANY entity can reference ANY other collection.
    /// </summary>
    private async Task<List<string>> FindAllEntitiesWithDenormalizedFieldAsync(
        string collectionName, 
        string referenceFieldName,
        CancellationToken cancellationToken)
    {
        try
        {
            // Works with the repository's DbCentre as a MongoDbCentre and reads raw documents from
            // the named collection rather than typed entities.
            var dataCentre = _repository.DbCentre as TorroZo.Restme.MongoDb.MongoDbCentre;
            var collection = dataCentre.GetCollectionQuery(collectionName);

            // Builds the MongoDB query {field: {$exists: true}}, which matches every document that
            // contains the field, whatever its value, including null.
            var filter = new Dictionary<string, object>
            {
                [referenceFieldName] = new Dictionary<string, object> { ["$exists"] = true }
            };

            var entities = await collection.FindAsync(filter, cancellationToken);

            // Documents without an _id, or whose _id converts to an empty string, are dropped; the
            // remaining IDs are returned in string form.
            return entities
                .Where(doc => doc.ContainsKey("_id"))
                .Select(doc => doc["_id"].ToString()!)
                .Where(id => !string.IsNullOrEmpty(id))
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error querying collection {Collection} for denormalized field {Field}", 
                collectionName, referenceFieldName);
            throw;
        }
    }

    /// <summary>
    /// Executes a cascade DataSync refresh for an entity through the DataPopulationService
    /// </summary>
    private async Task<bool> SubmitCascadeDataSyncJobAsync(Type entityType, string entityId, int cascadeDepth, CancellationToken cancellationToken)
    {
        // Returns true only when RefreshEntityAsync completes without throwing. Every failure,
        // including a method that cannot be found, is logged and turned into false, so the caller
        // records a failed entity.
        try
        {
            _logger.LogInformation("Executing cascade DataSync for {EntityType} {EntityId} (cascade depth: {Depth})", 
                entityType.Name, entityId, cascadeDepth);

            // Invoke RefreshEntityAsync<T> directly on the service (it populates and saves internally)
            var refreshMethod = typeof(DataPopulationService<T>).GetMethod("RefreshEntityAsync", new[] { typeof(string) });
            
            // GetMethod with a type array looks for a public method named RefreshEntityAsync
            // taking a single string; null means no such overload exists.
            if (refreshMethod == null)
            {
                _logger.LogError("RefreshEntityAsync method not found on DataPopulationService");
                return false;
            }

            // MakeGenericMethod requires RefreshEntityAsync to be a generic method definition and
            // entityType to satisfy its constraints; otherwise it throws and the catch returns
            // false.
            var genericRefreshMethod = refreshMethod.MakeGenericMethod(entityType);
            // Invoke returns the task without awaiting it. Exceptions thrown synchronously inside
            // the method surface here wrapped in TargetInvocationException, while asynchronous
            // ones surface at the await below; both reach the catch.
            var task = (Task)genericRefreshMethod.Invoke(_dataPopulationService, new object[] { entityId })!;
            
            // Only completion matters; any result value the refresh task carries is ignored.
            await task;

            _logger.LogInformation("Successfully executed cascade DataSync for {EntityType} {EntityId}", 
                entityType.Name, entityId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing cascade DataSync for {EntityType} {EntityId}", 
                entityType.Name, entityId);
            return false;
        }
    }

    private async Task<List<string>> FindEntitiesByReferenceFieldAsync(
        string collectionName,
        string referenceFieldName,
        string referenceValue,
        CancellationToken cancellationToken)
    {
        try
        {
            // Same raw-document access as the existence query, but matching a single value.
            var dataCentre = _repository.DbCentre as TorroZo.Restme.MongoDb.MongoDbCentre;
            var collection = dataCentre.GetCollectionQuery(collectionName);
            
            // Equality filter: only documents whose reference field equals referenceValue match.
            var filter = new Dictionary<string, object>
            {
                [referenceFieldName] = referenceValue
            };
            
            var entities = await collection.FindAsync(filter, cancellationToken);
            
            return entities
                .Where(doc => doc.ContainsKey("_id"))
                .Select(doc => doc["_id"].ToString()!)
                .Where(id => !string.IsNullOrEmpty(id))
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error querying collection {Collection} for reference field {Field} = {Value}", 
                collectionName, referenceFieldName, referenceValue);
            // Errors yield an empty list, so to FindReferencingEntitiesAsync a failing query looks
            // the same as a field with no matches.
            return new List<string>();
        }
    }

    /// <summary>
    /// Gets the dependency information for a specific collection
    /// </summary>
    private List<DependentEntityInfo> GetDependentEntities(string sourceCollectionName)
    {
        // Returns the cached list itself, not a copy, so callers must not modify it; unknown names
        // get a fresh empty list. The lookup is case-sensitive because the dictionary uses the
        // default string comparer.
        return _dependencyCache.TryGetValue(sourceCollectionName, out var dependencies) 
            ? dependencies 
            : new List<DependentEntityInfo>();
    }

    /// <summary>
    /// Initializes the dependency cache by scanning ALL entity types using reflection
    /// </summary>
    private void InitializeDependencyCache()
    {
        // Runs under _cacheLock from the constructor. Failures for single assemblies or types are
        // logged and skipped, so the cache may end up filled only partly.
        try
        {
            _logger.LogInformation("Initializing cascade dependency cache...");

            var assembliesToScan = GetRelevantAssemblies();
            var allEntityTypes = new List<Type>();

            // Discover all entity types that inherit from BaseEntity and have DbCollectionAttribute
            foreach (var assembly in assembliesToScan)
            {
                try
                {
                    // GetTypes can throw for assemblies whose types fail to load, and the catch
                    // then skips that whole assembly. IsSubclassOf excludes BaseEntity itself.
                    // Only concrete classes with DbCollectionAttribute qualify, because the
                    // attribute supplies the collection that is later queried.
                    var entityTypes = assembly.GetTypes()
                        .Where(type => type.IsClass && 
                                      !type.IsAbstract && 
                                      type.IsSubclassOf(typeof(BaseEntity)) &&
                                      type.GetCustomAttribute<DbCollectionAttribute>() != null)
                        .ToList();
                    
                    allEntityTypes.AddRange(entityTypes);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error scanning assembly {AssemblyName}", assembly.FullName);
                }
            }

            _logger.LogInformation("Found {Count} entity types to analyze for dependencies", allEntityTypes.Count);

            // Analyze each entity type for denormalized field dependencies
            foreach (var entityType in allEntityTypes)
            {
                try
                {
                    // Each type registers its own cache entries; an exception for one type leaves
                    // entries registered by earlier types in place.
                    AnalyzeEntityDependencies(entityType);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error analyzing dependencies for entity {EntityType}", entityType.Name);
                }
            }

            _logger.LogInformation("Dependency cache initialized with {Count} source collections", _dependencyCache.Count);
            foreach (var entry in _dependencyCache)
            {
                _logger.LogDebug("Collection '{Collection}' has {Count} dependent entities: {DependentTypes}",
                    entry.Key, entry.Value.Count, string.Join(", ", entry.Value.Select(d => d.EntityType.Name)));
            }
        }
        catch (Exception ex)
        {
            // A failure here is only logged; construction continues with whatever the cache holds,
            // and an empty cache makes the next construction scan again.
            _logger.LogError(ex, "Error initializing dependency cache");
        }
    }

    /// <summary>
    /// Analyzes a specific entity type for denormalized field dependencies
    /// </summary>
    private void AnalyzeEntityDependencies(Type entityType)
    {
        // The attribute names the dependent type's own collection, which
        // FindEntitiesReferencingCollectionAsync later queries; the early return covers types
        // without the attribute.
        var collectionAttribute = entityType.GetCustomAttribute<DbCollectionAttribute>();
        if (collectionAttribute == null) return;

        var dependentCollectionName = collectionAttribute.CollectionName;
        var denormalizedFields = new List<DenormalizedFieldInfo>();

        // Scan all properties in the current entity type for denormalized field attributes
        foreach (var property in entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance))
        {
            // Only public instance properties with DenormalizedAttribute are recorded, and
            // FromCollection becomes the cache key, so a change to that collection reaches this
            // type.
            var denormalizedAttribute = property.GetCustomAttribute<DenormalizedAttribute>();
            
            if (denormalizedAttribute != null)
            {
                // The dependent documents are found by the field this property is stored under
                var referenceFieldName = MongoDbCentre.GetFieldName(entityType, property.Name);

                // CascadeUpdate is stored even when false, so opted-out fields still take part in
                // grouping but are skipped at query time.
                denormalizedFields.Add(new DenormalizedFieldInfo
                {
                    PropertyName = property.Name,
                    SourceCollectionName = denormalizedAttribute.FromCollection,
                    CollectionReference = denormalizedAttribute.CollectionReference,
                    ReferenceFieldName = referenceFieldName,
                    CascadeUpdate = denormalizedAttribute.CascadeUpdate
                });
            }
        }

        // Register dependencies in the cache
        foreach (var fieldGroup in denormalizedFields.GroupBy(f => new { f.SourceCollectionName, f.CollectionReference }))
        {
            // Fields are grouped by source collection and collection reference together. E.g. two
            // fields from "customers" with the same reference plus one from "products" give one
            // entry with two fields under "customers" and one entry under "products". Fields from
            // one source with different references form separate entries under the same key, each
            // processed in turn.
            var sourceCollection = fieldGroup.Key.SourceCollectionName;
            var collectionRef = fieldGroup.Key.CollectionReference;

            // Add to main collection reference cache
            if (!_dependencyCache.ContainsKey(sourceCollection))
            {
                _dependencyCache[sourceCollection] = new List<DependentEntityInfo>();
            }

            // Entries are appended to the key's list, so every dependent type of a source
            // collection ends up in that one list.
            _dependencyCache[sourceCollection].Add(new DependentEntityInfo
            {
                EntityType = entityType,
                CollectionName = dependentCollectionName,
                DenormalizedFields = fieldGroup.ToList()
            });
        }
    }

    /// <summary>
    /// Gets relevant assemblies to scan for entity types
    /// Includes TorroZo-related assemblies, excluding test, migration and dynamic assemblies
    /// </summary>
    private static List<Assembly> GetRelevantAssemblies()
    {
        var relevantAssemblies = new List<Assembly>();
        
        try
        {
            // Get all currently loaded assemblies
            var allAssemblies = AppDomain.CurrentDomain.GetAssemblies();
            
            // Filter to include only TorroZo-related assemblies
            var torrozoAssemblies = allAssemblies.Where(assembly =>
            {
                var assemblyName = assembly.FullName ?? "";
                // The name checks are case-sensitive substring matches on the full name, so any
                // name containing "Test" or "Migrations" is excluded, as are dynamic assemblies.
                return assemblyName.Contains("TorroZo") &&
                       !assemblyName.Contains("Test") &&
                       !assemblyName.Contains("Migrations") &&
                       !assembly.IsDynamic;
            }).ToList();
            
            relevantAssemblies.AddRange(torrozoAssemblies);

            // Also explicitly load known TorroZo assemblies if they're not already loaded
            var knownAssemblies = new[]
            {
                "TorroZo.Common.Platform",
                "TorroZo.Services.Platform", 
                "TorroZo.DataConfig"
            };

            foreach (var assemblyName in knownAssemblies)
            {
                try
                {
                    // Loading by simple name brings in assemblies that are not loaded yet, so
                    // their entity types are found even before anything else uses them; an
                    // assembly already in the list is not added twice.
                    var assembly = Assembly.Load(assemblyName);
                    if (!relevantAssemblies.Contains(assembly))
                    {
                        relevantAssemblies.Add(assembly);
                    }
                }
                catch (Exception)
                {
                    // Assembly might not be available, that's OK
                }
            }
        }
        catch (Exception)
        {
            // If we can't enumerate assemblies, fall back to executing assembly
            relevantAssemblies.Add(Assembly.GetExecutingAssembly());
        }

        // The list can be empty when nothing matches and none of the known names load, which
        // leaves the dependency cache empty.
        return relevantAssemblies;
    }
}
