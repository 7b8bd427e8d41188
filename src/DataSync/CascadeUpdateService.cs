using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo.Data.Repositories.Restme;
using TorroZo.Services.Restme;
using System.Reflection;

namespace TorroZo.Services.DataSync;

/// <summary>
/// Service for handling cascade updates when referenced entities are updated.
/// Automatically finds and updates entities that reference the updated collection.
/// </summary>
public class CascadeUpdateService
{
    private readonly ILogger<CascadeUpdateService> _logger;
    private readonly DataPopulationService _dataPopulationService;
    private readonly DataPopulationRepository _repository;
    private readonly int _maxCascadeDepth;

    // Cache for dependency mapping: SourceCollection -> List of <DependentEntity, DenormalizedFieldInfo>
    private static readonly Dictionary<string, List<DependentEntityInfo>> _dependencyCache = new();
    // Track currently executing cascade updates to avoid circular loops
    private static readonly HashSet<string> _updatesInProgress = new();
    private static readonly object _updateLock = new();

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
        lock (_updateLock)
        {
            if (!_dependencyCache.Any())
            {
                InitializeDependencyCache();
            }
        }
    }

    /// <summary>
    /// Triggers cascade updates for entities that reference an updated collection.
    /// </summary>
    /// <param name="updatedEntityType">Type of the entity that was updated</param>
    /// <param name="updatedEntityId">ID of the entity that was updated</param>
    /// <param name="sourceCollectionName">Name of the collection containing the updated entity</param>
    /// <param name="cascadeDepth">Current cascade depth to prevent infinite loops</param>
    /// <param name="visitedEntities">Set of entity IDs already visited to prevent circular dependencies</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Result of cascade update operation</returns>
    public async Task<CascadeUpdateResult> TriggerCascadeUpdatesAsync(
        string updatedEntityType,
        string updatedEntityId,
        string sourceCollectionName,
        int cascadeDepth = 0,
        HashSet<string> visitedEntities = null,
        CancellationToken cancellationToken = default)
    {
        var result = new CascadeUpdateResult
        {
            SourceEntityType = updatedEntityType,
            SourceEntityId = updatedEntityId,
            SourceCollectionName = sourceCollectionName,
            CascadeDepth = cascadeDepth
        };

        try
        {
            // Initialize visited set if not provided
            visitedEntities ??= new HashSet<string>();

            // Create unique key for this entity update
            var updateKey = $"{updatedEntityType}:{updatedEntityId}";

            // Check if we've reached max depth
            if (cascadeDepth >= _maxCascadeDepth)
            {
                _logger.LogWarning("Maximum cascade depth {MaxDepth} reached for {EntityType} {EntityId}. Stopping cascade.",
                    _maxCascadeDepth, updatedEntityType, updatedEntityId);
                result.StoppedReason = "MaxDepthReached";
                return result;
            }

            // Check for circular dependencies
            if (visitedEntities.Contains(updateKey))
            {
                _logger.LogWarning("Circular dependency detected for {EntityType} {EntityId}. Stopping cascade to prevent infinite loop.",
                    updatedEntityType, updatedEntityId);
                result.StoppedReason = "CircularDependencyDetected";
                return result;
            }

            visitedEntities.Add(updateKey);

            // Check if update is already in progress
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

            try
            {
                _logger.LogInformation("Starting cascade updates for {EntityType} {EntityId} from collection '{Collection}' (depth: {Depth})",
                    updatedEntityType, updatedEntityId, sourceCollectionName, cascadeDepth);

                // Find entities that reference this type AND collection
                var referencingEntities = GetDependentEntities(sourceCollectionName);

                if (!referencingEntities.Any())
                {
                    _logger.LogDebug("No dependent entities found for collection '{Collection}'", sourceCollectionName);
                    result.Success = true;
                    return result;
                }

                _logger.LogInformation("Found {Count} dependent entity types for collection '{Collection}': {EntityTypes}",
                    referencingEntities.Count, sourceCollectionName,
                    string.Join(", ", referencingEntities.Select(d => d.EntityType.Name)));

                // Process each dependent entity type for this specific collection
                foreach (var dependentEntity in referencingEntities)
                {
                    var cascadeResults = await UpdateDependentEntitiesAsync(
                        dependentEntity,
                        updatedEntityId,
                        cascadeDepth,
                        visitedEntities,
                        cancellationToken);

                    result.AffectedEntities.AddRange(cascadeResults);
                }

                result.Success = true;
                _logger.LogInformation("Cascade updates completed for {EntityType} {EntityId}. Affected {Count} entities.",
                    updatedEntityType, updatedEntityId, result.AffectedEntities.Count);
            }
            finally
            {
                // Remove from in-progress tracking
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
    /// Updates dependent entities that TYPICALLY reference the updated entity type from the SPECIFIC collection.
    /// </summary>
    /// <param name="dependentEntity">The dependent entity information containing the type and fields</param>
    /// <param name="referencedEntityId">ID of the updated entity</param>
    /// <param name="cascadeDepth">Current cascade depth</param>
    /// <param name="visitedEntities">Visited entities to prevent circular dependencies</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of affected entities</returns>
    private async Task<List<AffectedEntity>> UpdateDependentEntitiesAsync(
        DependentEntityInfo dependentEntity,
        string referencedEntityId,
        int cascadeDepth,
        HashSet<string> visitedEntities,
        CancellationToken cancellationToken)
    {
        var affectedEntities = new List<AffectedEntity>();

        try
        {
            _logger.LogDebug("Processing dependent entity {EntityType} in collection '{Collection}'",
                dependentEntity.EntityType.Name, dependentEntity.CollectionName);

            // Find ALL entities in the collection that have denormalized fields referencing this collection
            var referencingEntityIds = await FindEntitiesReferencingCollectionAsync(
                dependentEntity,
                cancellationToken);

            if (!referencingEntityIds.Any())
            {
                _logger.LogDebug("No entities found in {EntityType} that reference the updated collection",
                    dependentEntity.EntityType.Name);
                return affectedEntities;
            }

            _logger.LogInformation("Found {Count} {EntityType} entities that reference the updated collection",
                referencingEntityIds.Count, dependentEntity.EntityType.Name);

            // Log the actual entity IDs with detailed ripple chain info
            var entityIdList = referencingEntityIds.Take(10).ToList();
            var entityIdsForLog = referencingEntityIds.Count > 10
                ? $"{string.Join(", ", entityIdList)}... and {referencingEntityIds.Count - 10} more"
                : string.Join(", ", referencingEntityIds);

            _logger.LogInformation("🔄 Ripple update: Processing {Count} {EntityType} entities with IDs: [{EntityIds}]",
                referencingEntityIds.Count, dependentEntity.EntityType.Name, entityIdsForLog);

            // Update each referencing entity using proper DataSync handling
            foreach (var entityId in referencingEntityIds)
            {
                try
                {
                    // Use the same DataSync method that regular datasync processor uses
                    var syncSuccess = await SubmitCascadeDataSyncJobAsync(
                        dependentEntity.EntityType,
                        entityId,
                        cascadeDepth + 1,
                        cancellationToken);

                    if (syncSuccess)
                    {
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
                        affectedEntities.Add(new AffectedEntity
                        {
                            EntityType = dependentEntity.EntityType.Name,
                            EntityId = entityId,
                            CollectionName = dependentEntity.CollectionName,
                            Success = false,
                            ErrorMessage = "Cascade DataSync failed",
                            CascadeDepth = cascadeDepth + 1
                        });
                    }
                }
                catch (Exception ex)
                {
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
            _logger.LogError(ex, "Error processing dependent entity {EntityType}",
                dependentEntity.EntityType.Name);
        }

        return affectedEntities;
    }

    /// <summary>
    /// Updates a single entity with cascade support using reflection to call generic methods.
    /// </summary>
    private async Task<AffectedEntity> UpdateSingleEntityWithCascadeAsync(
        Type entityType,
        string collectionName,
        string entityId,
        int nextCascadeDepth,
        HashSet<string> visitedEntities,
        CancellationToken cancellationToken)
    {
        try
        {
            // Use the existing DataPopulationService to update the entity with cascade support
            _logger.LogDebug("Updating {EntityType} with ID {EntityId} due to cascade", entityType.Name, entityId);
            // Use reflection to call the generic method
            var methodInfo = typeof(CascadeUpdateService).GetMethod("UpdateEntityGenericAsync", BindingFlags.NonPublic | BindingFlags.Instance);
            var genericMethod = methodInfo?.MakeGenericMethod(entityType);

            if (genericMethod == null)
            {
                throw new InvalidOperationException($"Could not create generic method for type {entityType.Name}");
            }

            var result = await (Task<AffectedEntity>)genericMethod.Invoke(this, new object[]
            {
                entityId,
                collectionName,
                nextCascadeDepth,
                visitedEntities,
                cancellationToken
            });

            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error in cascade update for {EntityType} with ID {EntityId}", entityType.Name, entityId);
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
    /// Generic method to update an entity with cascade support.
    /// </summary>
    private async Task<AffectedEntity> UpdateEntityGenericAsync<T>(
        string entityId,
        string collectionName,
        int nextCascadeDepth,
        HashSet<string> visitedEntities,
        CancellationToken cancellationToken) where T : BaseEntity
    {
        try
        {
            // Get the entity
            var entity = await _repository.GetEntityByIdAsync<T>(entityId);
            if (entity == null)
            {
                _logger.LogWarning("Entity {EntityType} with ID {EntityId} not found", typeof(T).Name, entityId);
                return null;
            }

            // Populate denormalized fields
            await _dataPopulationService.PopulateDenormalizedFieldsAsyncGeneric<T>(entity);

            // Update the entity in the database
            var updateSuccess = await _repository.UpdateEntityAsync<T>(entity);

            var affected = new AffectedEntity
            {
                EntityType = typeof(T).Name,
                EntityId = entityId,
                CollectionName = collectionName,
                Success = updateSuccess,
                ErrorMessage = updateSuccess ? null : "Update operation returned false"
            };

            if (updateSuccess)
            {
                _logger.LogInformation("✅ Cascade update completed: {EntityType} with ID {EntityId} synchronized successfully",
                    typeof(T).Name, entityId);

                // Trigger nested cascade updates for this entity
                var nestedResult = await TriggerCascadeUpdatesAsync(
                    typeof(T).Name,
                    entityId,
                    collectionName,
                    nextCascadeDepth,
                    new HashSet<string>(visitedEntities), // Copy to avoid modification during iteration
                    cancellationToken);

                // Add nested affected entities to this entity's result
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
    /// Finds entities of the dependent type that reference the specifically updated collection.
    /// </summary>
    private async Task<List<string>> FindReferencingEntitiesAsync(
        DependentEntityInfo dependentEntity,
        string referencedEntityId,
        CancellationToken cancellationToken)
    {
        var referencingEntityIds = new List<string>();

        try
        {
            // Query each denormalized field to find entities that reference the updated entity
            foreach (var field in dependentEntity.DenormalizedFields)
            {
                // Skip fields with CascadeUpdate = false
                if (!field.CascadeUpdate)
                {
                    _logger.LogDebug("Skipping cascade update for field {PropertyName} in {EntityType} (CascadeUpdate = false)",
                        field.PropertyName, dependentEntity.EntityType.Name);
                    continue;
                }

                _logger.LogDebug("Processing cascade update for field {PropertyName} in {EntityType} (CascadeUpdate = true)",
                    field.PropertyName, dependentEntity.EntityType.Name);

                var matchingIds = await FindEntitiesByReferenceFieldAsync(
                    dependentEntity.CollectionName,
                    field.ReferenceFieldName,
                    referencedEntityId,
                    cancellationToken);

                referencingEntityIds.AddRange(matchingIds);
            }

            return referencingEntityIds.Distinct().ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error finding referencing entities for {EntityType}", dependentEntity.EntityType.Name);
            return referencingEntityIds;
        }
    }

    /// <summary>
    /// Finds entities of the dependent type that have denormalized fields referencing the updated collection.
    /// This is used when we can't match on reference fields because the collection was the source of updates.
    /// </summary>
    private async Task<List<string>> FindEntitiesReferencingCollectionAsync(
        DependentEntityInfo dependentEntity,
        CancellationToken cancellationToken)
    {
        var referencingEntityIds = new List<string>();

        try
        {
            // Query ALL entities in the collection that have denormalized fields with cascade enabled
            foreach (var field in dependentEntity.DenormalizedFields)
            {
                // Skip fields with CascadeUpdate = false
                if (!field.CascadeUpdate)
                {
                    _logger.LogDebug("Skipping cascade update for field {PropertyName} in {EntityType} (CascadeUpdate = false)",
                        field.PropertyName, dependentEntity.EntityType.Name);
                    continue;
                }

                _logger.LogDebug("Processing cascade update for field {PropertyName} in {EntityType} (CascadeUpdate = true)",
                    field.PropertyName, dependentEntity.EntityType.Name);

                // Find ALL entities in the collection that have this denormalized field populated
                // Since the source collection was updated, any entity with population from this collection is dependent
                var allMatchingIds = await FindAllEntitiesWithDenormalizedFieldAsync(
                    dependentEntity.CollectionName,
                    field.ReferenceFieldName,
                    cancellationToken);

                referencingEntityIds.AddRange(allMatchingIds);
            }

            return referencingEntityIds.Distinct().ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error finding entities referencing collection for {EntityType}", dependentEntity.EntityType.Name);
            return referencingEntityIds;
        }
    }

    /// <summary>
    /// Finds ALL entities in a collection that have entities in specified reference fields.
    /// This is used when we want to update all entities in a collection that have hierarchical or other references populated.
    /// </summary>
    private async Task<List<string>> FindAllEntitiesWithDenormalizedFieldAsync(
        string collectionName,
        string referenceFieldName,
        CancellationToken cancellationToken)
    {
        try
        {
            var collection = _repository.DbCentre.GetBsonCollection(collectionName);

            // All documents in the collection with the reference field, regardless of null status
            var allDocsWithRefField = Builders<BsonDocument>.Filter.Exists(referenceFieldName, true);

            var allDocuments = await collection.FindAsync(allDocsWithRefField, cancellationToken: cancellationToken);
            var allDocumentsList = await allDocuments.ToListAsync(cancellationToken);

            var matchingIds = allDocumentsList
                .Where(doc => doc.Contains("_id"))
                .Select(doc => doc["_id"].ToString())
                .Where(id => !string.IsNullOrEmpty(id))
                .ToList();

            return matchingIds;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error querying collection {Collection} for denormalized field {Field}", collectionName, referenceFieldName);
            return new List<string>();
        }
    }

    /// <summary>
    /// Executes a cascade DataSync for an entity by invoking DataPopulationService.RefreshEntityAsync
    /// for the entity's type.
    /// </summary>
    private async Task<bool> SubmitCascadeDataSyncJobAsync(
        Type entityType,
        string entityId,
        int cascadeDepth,
        CancellationToken cancellationToken)
    {
        try
        {
            _logger.LogInformation("Executing cascade DataSync for {EntityType} {EntityId} (cascade depth: {Depth})",
                entityType.Name, entityId, cascadeDepth);

            // Instead of submitting a job to be processed later, execute DataPopulationService 
            // directly using the same method that the regular datasync processor uses

            // Get the DataPopulationService method that the datasync processor uses
            var dataPopService = _dataPopulationService;
            var method = typeof(DataPopulationService).GetMethod("RefreshEntityAsync", 
                new[] { typeof(string) });

            if (method == null)
            {
                _logger.LogError("RefreshEntityAsync method not found on DataPopulationService");
                return false;
            }

            // Invoke the method for the specific entity type
            var genericMethod = method.MakeGenericMethod(entityType);
            await (Task)genericMethod.Invoke(dataPopService, new object[] { entityId });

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

    /// <summary>
    /// Finds entities in a collection that have a specific reference field value.
    /// </summary>
    private async Task<List<string>> FindEntitiesByReferenceFieldAsync(
        string collectionName,
        string referenceFieldName,
        string referenceValue,
        CancellationToken cancellationToken)
    {
        try
        {
            var collection = _repository.DbCentre.GetBsonCollection(collectionName);
            var filter = Builders<BsonDocument>.Filter.Eq(referenceFieldName, referenceValue);

            var documents = await collection.FindAsync(filter, cancellationToken: cancellationToken);
            var documentsList = await documents.ToListAsync(cancellationToken);

            var ids = documentsList
                .Where(doc => doc.Contains("_id"))
                .Select(doc => doc["_id"].ToString())
                .Where(id => !string.IsNullOrEmpty(id))
                .ToList();

            return ids;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error querying collection {Collection} for reference field {Field} = {Value}",
                collectionName, referenceFieldName, referenceValue);
            return new List<string>();
        }
    }

    /// <summary>
    /// Gets dependent entities for a source collection from the cache.
    /// </summary>
    private List<DependentEntityInfo> GetDependentEntities(string sourceCollectionName)
    {
        if (_dependencyCache.TryGetValue(sourceCollectionName, out var dependentEntities))
        {
            return dependentEntities;
        }

        return new List<DependentEntityInfo>();
    }

    /// <summary>
    /// Initializes the dependency cache by scanning all entity types for denormalized fields.
    /// </summary>
    private void InitializeDependencyCache()
    {
        try
        {
            _logger.LogInformation("Initializing cascade dependency cache...");

            // Get all relevant assemblies
            var assemblies = GetRelevantAssemblies();
            var entityTypes = new List<Type>();

            // Find all entity types
            foreach (var assembly in assemblies)
            {
                try
                {
                    var types = assembly.GetTypes()
                        .Where(type => type.IsClass && 
                                      !type.IsAbstract && 
                                      type.IsSubclassOf(typeof(BaseEntity)) &&
                                      type.GetCustomAttribute<DbCollectionAttribute>() != null)
                        .ToList();
                    
                    entityTypes.AddRange(types);
                }
                catch (Exception ex)
                {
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
            
            // Debug logging for dependency relationships
            foreach (var kvp in _dependencyCache)
            {
                _logger.LogDebug("Collection '{Collection}' has {Count} dependent entities: {DependentTypes}",
                    kvp.Key, kvp.Value.Count, string.Join(", ", kvp.Value.Select(d => d.EntityType.Name)));
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error initializing dependency cache");
        }
    }

    /// <summary>
    /// Analyzes an entity type for denormalized field dependencies.
    /// </summary>
    private void AnalyzeEntityDependencies(Type entityType)
    {
        var collectionAttribute = entityType.GetCustomAttribute<DbCollectionAttribute>();
        if (collectionAttribute == null) return;

        var collectionName = collectionAttribute.CollectionName;
        
        // Scan properties for denormalized fields
        var properties = entityType.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var denormalizedFields = new List<DenormalizedFieldInfo>();

        foreach (var property in properties)
        {
            var denormalizedAttribute = property.GetCustomAttribute<DenormalizedAttribute>();
            if (denormalizedAttribute != null)
            {
                // The dependent documents are found by the field this property is stored under
                var referenceFieldName = TorroZo.Restme.MongoDb.MongoDbCentre.GetFieldName(entityType, property.Name);
                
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

        // Group by source collection
        var fieldsByCollection = denormalizedFields.GroupBy(f => new { f.SourceCollectionName, f.CollectionReference });

        foreach (var collectionGroup in fieldsByCollection)
        {
            var sourceCollection = collectionGroup.Key.SourceCollectionName;
            var referenceCollection = collectionGroup.Key.CollectionReference;

            if (!_dependencyCache.ContainsKey(sourceCollection))
            {
                _dependencyCache[sourceCollection] = new List<DependentEntityInfo>();
            }

            // Add dependency information
            _dependencyCache[sourceCollection].Add(new DependentEntityInfo
            {
                EntityType = entityType,
                CollectionName = collectionName,
                DenormalizedFields = collectionGroup.ToList()
            });
        }
    }

    /// <summary>
    /// Gets relevant assemblies for scanning entity types.
    /// </summary>
    private static List<Assembly> GetRelevantAssemblies()
    {
        var assemblies = new List<Assembly>();

        try
        {
            // Add current domain assemblies that might contain entity types
            var domainAssemblies = AppDomain.CurrentDomain.GetAssemblies()
                .Where(assembly => 
                {
                    var assemblyName = assembly.FullName ?? "";
                    return assemblyName.Contains("TorroZo") && 
                           !assemblyName.Contains("Test") &&
                           !assemblyName.Contains("Migrations") &&
                           !assembly.IsDynamic;
                })
                .ToList();

            assemblies.AddRange(domainAssemblies);

            // Add common TorroZo assemblies explicitly if not already included
            var commonAssemblies = new[]
            {
                "TorroZo.Common",
                "TorroZo.Services", 
                "TorroZo.Data"
            };

            foreach (var assemblyName in commonAssemblies)
            {
                try
                {
                    var assembly = Assembly.Load(assemblyName);
                    if (!assemblies.Contains(assembly))
                    {
                        assemblies.Add(assembly);
                    }
                }
                catch
                {
                    // Assembly might not be loaded, continue
                }
            }
        }
        catch (Exception)
        {
            // Fallback to executing assembly
            assemblies.Add(Assembly.GetExecutingAssembly());
        }

        return assemblies;
    }
}

public class DependentEntityInfo
{
    public Type EntityType { get; set; }
    public string CollectionName { get; set; } = "";
    public List<DenormalizedFieldInfo> DenormalizedFields { get; set; } = new();
}
