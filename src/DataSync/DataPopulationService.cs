using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Driver;
using TorroZo.Data;
using TorroZo.Data.Platform.Restme;
using TorroZo.Restme.MongoDb;
using System.Text;

namespace TorroZo.Services.DataSync;

/// <summary>
/// T only bounds the repository's DbCentre. Direct collection reads cast that centre to
/// MongoDbCentre, so a centre of another kind makes those reads throw InvalidCastException, which
/// the surrounding handlers turn into default or empty values. Static fields in a generic class
/// exist once per closed type, so each DataPopulationService&lt;T&gt; with a different T keeps its
/// own caches and its own population chain.
/// </summary>
public class DataPopulationService<T> where T : DbCentre
{
    // Cached reflection metadata per type
    private static readonly ConcurrentDictionary<Type, List<(PropertyInfo property, DenormalizedAttribute attribute)>>
        _denormPropsCache = new();

    /// <summary>
    /// Maps a (type, property name) pair to the PropertyInfo found by GetPropertyByName. A failed
    /// lookup is stored as null, so a missing property is remembered as missing and is not
    /// reflected on again.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type type, string name), PropertyInfo> _propByNameCache = new();
    /// <summary>
    /// Keyed by the type that was asked about, not by the base class that actually carried
    /// DbCollectionAttribute. Types with no such attribute anywhere in their hierarchy are never
    /// stored, because the lookup throws before the cache write.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, DbNamingConvention> _namingConventionCache = new();
    /// <summary>
    /// Holds "FullTypeName:Id" keys for entities whose population is in progress on the current
    /// async flow. Because the set is immutable, adding a key creates a new set, and the set a
    /// caller already holds is never altered by its callees.
    /// </summary>
    private static readonly AsyncLocal<ImmutableHashSet<string>> _populatingChain = new();

    /// <summary>
    /// Supplies the DbCentre used for direct collection reads, the single-document query used by
    /// query-based fields, and the load and update calls used by the refresh methods.
    /// </summary>
    private DataPopulationRepository<T> _repository;
    private ILogger<DataPopulationService<T>> _logger;

    public DataPopulationService(DataPopulationRepository<T> repository, ILogger<DataPopulationService<T>> logger)
    {
        _repository = repository;
        _logger = logger;
    }

    /// <summary>
    /// Validates that all denormalized fields have their required configuration properties set
    /// </summary>
    /// <typeparam name="TEntity">The entity type to validate</typeparam>
    public void ValidateDenormalizedFields<TEntity>() where TEntity : BaseEntity
    {
        // Only forwards the compile-time type; the Type overload below does all the work.
        ValidateDenormalizedFields(typeof(TEntity));
    }

    /// <summary>
    /// Validates that all denormalized fields have their required configuration properties set
    /// </summary>
    /// <param name="type">The entity type to validate</param>
    public void ValidateDenormalizedFields(Type type)
    {
        // Types outside BaseEntity are skipped with a debug message rather than failing. For every
        // other type nothing is checked or thrown: properties are grouped and each group and field
        // is logged, so the log output is the whole result of this method.
        if (!typeof(BaseEntity).IsAssignableFrom(type))
        {
            _logger.LogDebug("Skipping validation for type {TypeName} as it doesn't inherit from BaseEntity",
                type.Name);

            return;
        }

        // The anonymous-type key compares by value, so properties naming the same FromCollection
        // and the same CollectionReference fall into one group; two null references count as
        // equal. The list comes from the same shared cache the population path uses.
        var grouping = GetDenormalizedProperties(type)
            .GroupBy(f => new { f.attribute.FromCollection, f.attribute.CollectionReference });

        foreach (var vGroup in grouping)
        {
            var collectionName = vGroup.Key.FromCollection;
            var collectionReference = vGroup.Key.CollectionReference;
            var groupFields = vGroup.ToList();

            _logger.LogInformation(
                "Validating collection '{CollectionName}' with reference '{CollectionReference}' for type {TypeName}. Found {FieldCount} fields.",
                collectionName, collectionReference ?? "null", type.Name, groupFields.Count);

            foreach (var field in groupFields)
            {
                _logger.LogInformation("Field '{FieldName}': AttributeType={AttributeType}",
                    field.property.Name, field.attribute.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Automatically populates denormalized fields for an entity
    /// </summary>
    /// <param name="entity">The entity instance to populate</param>
    public async Task PopulateDenormalizedFieldsAsync(BaseEntity entity)
    {
        // A null entity is ignored silently here, while the generic worker logs a warning for the
        // same case.
        if (entity == null) return;

        // An entity already being populated further up this call (types that copy each other as whole documents) is not populated again;
        // the chain flows into the calls below only, not back to the caller
        var chain = _populatingChain.Value ?? ImmutableHashSet<string>.Empty;
        // The key combines the runtime type's full name with the Id; for example, an entity of
        // type App.Order whose Id prints as 42 gives "App.Order:42". Two instances of one type
        // with the same printed Id share a key, so the second one is treated as already in
        // progress.
        var key = $"{entity.GetType().FullName}:{entity.Id}";
        // Returning here breaks a cycle such as A embedding B as an entire document while B embeds
        // A. The inner copy of A is left as it was deserialized, with its own denormalized fields
        // unfilled.
        if (chain.Contains(key)) return;
        // Only this overload records chain keys. The generic overload and RefreshEntityAsync call
        // the worker directly without adding one, so their top-level entity is not in the chain.
        _populatingChain.Value = chain.Add(key);

        // Use reflection to call the generic method with the correct type
        var method = typeof(DataPopulationService<T>).GetMethod(nameof(PopulateDenormalizedFieldsAsyncGeneric));
        if (method != null)
        {
            // MakeGenericMethod uses the runtime type. A variable typed BaseEntity that holds an
            // Order therefore runs the worker with TEntity = Order and picks up Order's marked
            // properties, whereas the generic overload called with a BaseEntity-typed argument
            // would read only BaseEntity's attributes.
            var genericMethod = method.MakeGenericMethod(entity.GetType());
            // The worker is an async method, so its exceptions are stored in the returned Task.
            // This await rethrows them as they are, not wrapped in TargetInvocationException.
            await (Task)genericMethod.Invoke(this, [entity])!;
        }
        else
        {
            _logger.LogWarning("Could not find generic PopulateDenormalizedFieldsAsync method for type {EntityType}",
                entity.GetType().Name);
        }
    }

    /// <summary>
    /// Automatically populates denormalized fields for an entity
    /// </summary>
    /// <typeparam name="TEntity">The entity type</typeparam>
    /// <param name="entity">The entity instance to populate</param>
    public async Task PopulateDenormalizedFieldsAsync<TEntity>(TEntity entity) where TEntity : BaseEntity
    {
        // Calls the worker with the static TEntity and records no chain key. A cycle that starts
        // from an entity passed here can therefore populate one nested copy of that entity before
        // the chain stops it at the next level.
        await PopulateDenormalizedFieldsAsyncGeneric(entity);
    }

    /// <summary>
    /// Populates ALL denormalized fields for an entity following the resilient approach:
    /// 1. Try to populate all denormalized fields using queries/reference keys
    /// 2. If queries fail or return no data, use fallback approaches based on attributes
    /// 3. Ensure ALL denormalized fields are populated with either query results or fallback values
    /// </summary>
    /// <typeparam name="TEntity">The entity type</typeparam>
    /// <param name="entity">The entity instance to populate</param>
    public async Task PopulateDenormalizedFieldsAsyncGeneric<TEntity>(TEntity entity) where TEntity : BaseEntity
    {
        if (entity == null)
        {
            _logger.LogWarning("Cannot populate denormalized fields for null entity");
            return;
        }

        var type = typeof(TEntity);
        // Attributes are read from TEntity, not from the runtime type. The returned list is the
        // cached instance shared by every caller for this type, which is why the filters below
        // copy into new lists instead of changing it.
        var denormalizedProperties = GetDenormalizedProperties(type);

        _logger.LogInformation(
            "Starting denormalized field population for {EntityType} with {TotalCount} denormalized properties",
            type.Name, denormalizedProperties.Count);

        // Log all found denormalized properties and their attribute details
        foreach (var (property, attr) in denormalizedProperties)
        {
            _logger.LogInformation(
                "Found denormalized property: {PropertyName}, AttributeType: {AttributeType}, ReferenceKey: {ReferenceKey}",
                property.Name, attr.GetType().Name, attr.ReferenceKey);
        }

        // An entity with no marked properties returns before the validation pass, so only the
        // start message and this message are logged for it.
        if (!denormalizedProperties.Any())
        {
            _logger.LogInformation("No denormalized properties found for {EntityType}", type.Name);
            return;
        }

        // Phase 1: Process all denormalized fields (single values)
        var fieldDenormalizations = denormalizedProperties
            .Where(p => p.attribute is DenormalizedFieldAttribute)
            .ToList();

        // Phase 2: Process collection denormalizations  
        var collectionDenormalizations = denormalizedProperties
            .Where(p =>
                p.attribute is DenormalizedCollectionAttribute && p.attribute is not DenormalizedFieldAttribute)
            .ToList();

        // Process field denormalizations first
        if (fieldDenormalizations.Any())
        {
            // Order matters: single-value fields are filled before collections, so when a
            // collection query or sort is substituted from the entity, the entity already carries
            // the field results. An attribute that is both a field and a collection attribute goes
            // through the field phase only, because the collection filter excludes it. A plain
            // DenormalizedAttribute falls into neither list and is only seen by the final
            // validation pass.
            _logger.LogInformation("Processing {FieldCount} field denormalizations for {EntityType}",
                fieldDenormalizations.Count, type.Name);
            await ProcessFieldDenormalizationsWithFallback(entity, fieldDenormalizations, type);
        }

        // Then process collection denormalizations
        if (collectionDenormalizations.Any())
        {
            _logger.LogInformation("Processing {CollectionCount} collection denormalizations for {EntityType}",
                collectionDenormalizations.Count, type.Name);
            // Each collection property is handled separately; a failure in one resets that
            // property and does not stop the others.
            await ProcessCollectionDenormalizationsWithFallback(entity, collectionDenormalizations, type);
        }

        // Final pass: Validate that ALL denormalized properties have been populated
        await ValidatePropertyPopulation(entity, denormalizedProperties);

        _logger.LogDebug("Completed denormalized field population for {EntityType}", type.Name);
    }

    /// <summary>
    /// Processes field denormalizations with comprehensive fallback support
    /// Ensures ALL field denormalizations are populated with either query results or fallback values
    /// </summary>
    private async Task ProcessFieldDenormalizationsWithFallback<TEntity>(TEntity entity,
        List<(PropertyInfo property, DenormalizedAttribute attribute)> fieldDenormalizations, Type type)
        where TEntity : BaseEntity
    {
        // Process query-based fields
        var queryBasedFields = fieldDenormalizations
            .Where(f => f.attribute.IsQueryBased)
            .ToList();

        // Query-based and property-based fields are separate passes. An attribute with both flags
        // is populated twice, query first, and the reference-key result then overwrites it; an
        // attribute with neither flag is never populated here. Fields are awaited one at a time,
        // so lookups run sequentially.
        _logger.LogInformation("Found {QueryBasedCount} query-based fields for {EntityType}",
            queryBasedFields.Count, type.Name);

        foreach (var (property, attribute) in queryBasedFields)
        {
            _logger.LogInformation("Processing query-based field: {PropertyName}", property.Name);
            // The wrapper contains a failure to this one field, so the remaining fields in the
            // list are still processed.
            await PopulateFieldWithQueryWithFallback(entity, property, attribute, type);
        }

        // Process reference key-based fields
        var referenceKeyFields = fieldDenormalizations
            .Where(f => f.attribute.IsPropertyBased)
            .ToList();

        _logger.LogInformation("Found {ReferenceKeyBasedCount} reference key-based fields for {EntityType}",
            referenceKeyFields.Count, type.Name);

        foreach (var (property, attribute) in referenceKeyFields)
        {
            _logger.LogInformation("Processing reference key-based field: {PropertyName}, ReferenceKey: {ReferenceKey}",
                property.Name, attribute.ReferenceKey);
            await PopulateFieldWithReferenceKeyWithFallback(entity, property, attribute, type);
        }
    }


    /// <summary>
    /// Processes field denormalizations without fallback handling
    /// </summary>
    private async Task ProcessFieldDenormalizations<TEntity>(TEntity entity,
        List<(PropertyInfo property, DenormalizedAttribute attribute)> fieldDenormalizations, Type type)
        where TEntity : BaseEntity
    {
        // Process query-based fields
        var queryBasedFields = fieldDenormalizations
            .Where(f => f.attribute.IsQueryBased)
            .ToList();

        // Runs the same two passes as the fallback variant, but nothing here catches. An exception
        // from a reference-key lookup ends the loop and propagates to the caller, leaving later
        // fields untouched. Query-based fields still end at their default on error, because
        // PopulateFieldWithQuery handles its own exceptions.
        _logger.LogInformation("Found {QueryBasedCount} query-based fields for {EntityType}",
            queryBasedFields.Count, type.Name);

        foreach (var (property, attribute) in queryBasedFields)
        {
            _logger.LogInformation("Processing query-based field: {PropertyName}", property.Name);
            await PopulateFieldWithQuery(entity, property, attribute, type);
        }

        // Process reference key-based fields
        var referenceKeyFields = fieldDenormalizations
            .Where(f => f.attribute.IsPropertyBased)
            .ToList();

        _logger.LogInformation("Found {ReferenceKeyBasedCount} reference key-based fields for {EntityType}",
            referenceKeyFields.Count, type.Name);

        foreach (var (property, attribute) in referenceKeyFields)
        {
            _logger.LogInformation("Processing reference key-based field: {PropertyName}, ReferenceKey: {ReferenceKey}",
                property.Name, attribute.ReferenceKey);
            await PopulateFieldWithReferenceKey(entity, property, attribute, type);
        }
    }

    /// <summary>
    /// Populates a single-value denormalized field using a document query limited to one result.
    /// </summary>
    private async Task PopulateFieldWithQuery<TEntity>(TEntity entity, PropertyInfo property,
        DenormalizedAttribute attribute, Type entityType) where TEntity : BaseEntity
    {
        _logger.LogDebug("Populating query-based field {FieldName} from {FromCollection} for {EntityType}",
            property.Name, attribute.FromCollection, entityType.Name);

        try
        {
            // The query text comes from the attribute. When ReferenceKey is set, the query is
            // extended before parameter substitution, so placeholders in the stored query and in
            // the merged filter are resolved together.
            var query = attribute.Query.Query;

            // Merge a "@Property as field" reference into the query filter
            if (!string.IsNullOrWhiteSpace(attribute.ReferenceKey))
            {
                // ReferenceKey must split on " as " into exactly two parts; any other shape leaves
                // the query unchanged. Substring(1) drops the first character whatever it is, so
                // "@CustomerId as customer_id" reads the entity's CustomerId property and filters
                // on customer_id.
                var referenceParts = attribute.ReferenceKey.Split(new[] { " as " },
                    StringSplitOptions.RemoveEmptyEntries);
                if (referenceParts.Length == 2)
                {
                    var sourceToken = referenceParts[0].Trim();
                    var targetField = referenceParts[1].Trim();
                    var sourcePropertyName = sourceToken.Substring(1);
                    var sourceProperty = entityType.GetProperty(sourcePropertyName);
                    if (sourceProperty != null)
                    {
                        var sourceValue = sourceProperty.GetValue(entity);
                        // A missing source property or a null source value adds no condition, so
                        // the stored query runs without the reference restriction.
                        if (sourceValue != null)
                        {
                            var mongoValue = ConvertToMongoValue(sourceValue);
                            // Worked example: CustomerId = "abc" gives {"customer_id":"abc"}. A
                            // DbObjectId value gives {"customer_id":ObjectId("...")}, a shell form
                            // that BsonDocument.Parse accepts.
                            var referenceFilter = $"{{\"{targetField}\":{mongoValue}}}";
                            // A query that is exactly "{}" after trimming is replaced outright.
                            // Any other query is parsed and the reference element is appended at
                            // its top level, which ANDs it with the existing conditions.
                            if (query.Trim() == "{}")
                            {
                                query = referenceFilter;
                            }
                            else
                            {
                                var queryDocument = BsonDocument.Parse(query);
                                foreach (var element in BsonDocument.Parse(referenceFilter).Elements)
                                {
                                    queryDocument.Add(element);
                                }

                                query = queryDocument.ToJson();
                            }
                        }
                    }
                }
            }

            // Substitution runs on the merged text, and its output must parse as a BSON document.
            // If parsing throws, the catch below assigns the field's default value.
            var substitutedQuery = QueryParameterSubstitutionHelper.SubstituteParametersAsJson(query, entity);
            var filterBson = BsonDocument.Parse(substitutedQuery);

            _logger.LogInformation("Executing query-based field {FieldName}: collection={Collection}, query={Query}",
                property.Name, attribute.FromCollection, filterBson.ToJson());

            // Execute query and fetch a single document
            var documents = await _repository.ExecuteQueryAsync(attribute.FromCollection, filterBson,
                null, 1);

            // A null result and an empty result both count as not found, and the property is reset
            // to its default. A value the entity held before therefore does not survive a miss.
            if (documents == null || !documents.Any())
            {
                _logger.LogWarning(
                    "No document found for query-based field {FieldName} in {FromCollection} with query {Query}. Setting default value.",
                    property.Name, attribute.FromCollection, filterBson.ToJson());
                property.SetValue(entity, GetDefaultValue(property.PropertyType));
                return;
            }

            // Only the first document is used, even if the repository returns more than one.
            var document = documents.First();
            await SetFieldValue(entity, property, attribute, document);
        }
        catch (Exception ex)
        {
            // Every exception in this method ends here, including an unparsable query, a failing
            // value conversion or a failing repository call. The field then gets its type's
            // default, for example 0 for int, null for string, or a new empty List<T> for a
            // List<T> property. Because of this catch, the caller's fallback wrapper only sees
            // exceptions thrown by the SetValue call inside this block.
            _logger.LogError(ex, "Error populating query-based field {FieldName} from {FromCollection} for entity {EntityType}",
                property.Name, attribute.FromCollection, entityType.Name);

            // Fallback: set default value on query failure
            property.SetValue(entity, GetDefaultValue(property.PropertyType));
        }
    }

    /// <summary>
    /// Populates a denormalized field using the reference key to query the referenced collection.
    /// The collection field is chosen by FromCollection; the value is taken from the property
    /// that equals the propertyName in ReferenceKey; matching is done by targetFieldName.
    /// </summary>
    private async Task PopulateFieldWithReferenceKey<TEntity>(TEntity entity, PropertyInfo property,
        DenormalizedAttribute attribute, Type entityType) where TEntity : BaseEntity
    {
        // This method catches nothing itself. Every early return leaves the property untouched: a
        // blank key, a missing property, a default reference value or a bad ObjectId. Only a
        // missing document resets the property to its default, and any exception goes to the
        // fallback wrapper, which sets the default.
        var referenceKey = attribute.ReferenceKey;
        _logger.LogDebug("PopulateFieldWithReferenceKey called for property {PropertyName} with ReferenceKey: {ReferenceKey}", 
            property.Name, referenceKey);

        if (string.IsNullOrWhiteSpace(referenceKey))
        {
            _logger.LogWarning("ReferenceKey is null or empty for property {PropertyName}", property.Name);
            return;
        }

        // Parse the reference key to extract property name and field name
        var (propertyName, targetFieldName,
            isCurrentClass) = DenormalizedAttribute.ParseReferenceKey(referenceKey);

        _logger.LogDebug(
            "Parsed ReferenceKey: propertyName={PropertyName}, targetFieldName={TargetFieldName}, isCurrentClass={IsCurrentClass}",
            propertyName, targetFieldName, isCurrentClass);

        // Get the value to use for matching
        object referenceValue = null;

        // The @ form reads the key from a property of the entity itself. The # form reads it from
        // inside the object the populated property currently holds, and that object is then
        // overwritten by the lookup result. For example, a Customer property holding an object
        // with only its key set is replaced by the full customer document.
        if (isCurrentClass)
        {
            _logger.LogDebug("Processing @ syntax for property {PropertyName}", property.Name);
            // Handle @ syntax - get value from current entity
            var sourceProperty = GetPropertyByName(entityType, propertyName);
            if (sourceProperty == null)
            {
                _logger.LogDebug("Referenced property {PropertyName} not found in {EntityType}", propertyName,
                    entityType.Name);
                return;
            }

            referenceValue = sourceProperty.GetValue(entity);
            // When the key names no target field, the field name is derived from the source
            // property. A non-blank DbField name wins; otherwise the declaring class's naming
            // convention is applied, so CustomerId under snake case becomes customer_id. If that
            // class has no DbCollectionAttribute, the derivation throws.
            targetFieldName = targetFieldName ?? GetFieldNameFromProperty(sourceProperty);
        }
        else
        {
            _logger.LogDebug("Processing # syntax for property {PropertyName}", property.Name);
            // Handle # syntax - current property should contain a complex object
            var currentPropertyValue = property.GetValue(entity);
            _logger.LogDebug("Current property {PropertyName} value: {CurrentPropertyValue}", property.Name,
                currentPropertyValue);

            if (currentPropertyValue == null)
            {
                _logger.LogDebug("Current property {PropertyName} is null, skipping field population", property.Name);
                return;
            }

            var currentPropertyType = currentPropertyValue.GetType();
            _logger.LogDebug(
                "Processing # syntax for property {PropertyName}, currentPropertyType: {CurrentPropertyType}, looking for property: {PropertyName}",
                property.Name, currentPropertyType.Name, propertyName);
            // Get the specific property within the current complex object
            var targetProperty = GetPropertyByName(currentPropertyType, propertyName);
            if (targetProperty == null)
            {
                _logger.LogWarning("Referenced property {PropertyName} not found in {PropertyType}", propertyName,
                    currentPropertyType.Name);
                return;
            }

            referenceValue = targetProperty.GetValue(currentPropertyValue);

            _logger.LogDebug("Found reference value: {ReferenceValue} for property {PropertyName}",
                referenceValue, property.Name);
            // Same derivation as in the @ branch, but based on the nested object's property, so
            // that property's declaring class supplies the naming convention.
            targetFieldName = targetFieldName ?? GetFieldNameFromProperty(targetProperty);
            _logger.LogDebug("Using field name: {FieldName} for property {PropertyName}", targetFieldName, property.Name);
        }

        // Skip if reference value is null or default
        if (IsDefaultValue(referenceValue, referenceValue?.GetType() ?? typeof(object)))
        {
            // A null reference value is tested as type object and so counts as default. Other
            // values are tested by their runtime type, so 0, "", Guid.Empty, false and a zeroed
            // DateTime all skip the lookup and leave the property as it was.
            _logger.LogDebug("Reference value is default, skipping field population for {FieldName}",
                property.Name);
            return;
        }

        // The collection is read directly as BsonDocument through the Mongo centre, not through
        // the repository query method used on the query path.
        var mongoCollection = ((MongoDbCentre)(object)_repository.DbCentre).GetBsonCollection(attribute.FromCollection);

        object? compareValue = referenceValue;

        // DbObjectId values need conversion because BSON equality is type-sensitive: an ObjectId
        // stored in _id does not equal its hex string. For other target fields the hex string
        // itself is compared, so those fields must hold the id as a string to match. A DbObjectId
        // that prints as blank skips the lookup.
        if (referenceValue is DbObjectId)
        {
            var referenceObjectId = (DbObjectId)referenceValue;
            var referenceIdString = referenceObjectId.ToString();

            if (string.IsNullOrWhiteSpace(referenceIdString))
            {
                _logger.LogDebug(
                    "Skipping denormalized field {PropertyName} - empty ObjectId reference",
                    property.Name);
                return;
            }

            // Only the literal field name "_id" gets ObjectId parsing. A string that is not a
            // valid ObjectId is logged and the lookup is skipped, leaving the property unchanged.
            if (targetFieldName == "_id")
            {
                try
                {
                    compareValue = ObjectId.Parse(referenceIdString);
                }
                catch (FormatException ex)
                {
                    _logger.LogDebug(
                        "Skipping denormalized field {PropertyName} - invalid ObjectId format: {ObjectIdString}. Error: {Error}",
                        property.Name, referenceIdString, ex.Message);
                    return;
                }
            }
            else
            {
                compareValue = referenceIdString;
            }
        }

        // Build filter for the non-array field
        var arrayFilter = Builders<BsonDocument>.Filter.Eq(targetFieldName, compareValue);

        _logger.LogInformation(
            "Executing MongoDB query for property {PropertyName}: collection={Collection}, field={Field}, value={Value}",
            property.Name, attribute.FromCollection, targetFieldName, compareValue);

        // FirstOrDefaultAsync takes one match with no sort, so when several documents share the
        // value, the server decides which one is returned.
        var document = await mongoCollection.Find(arrayFilter).FirstOrDefaultAsync();

        if (document == null)
        {
            _logger.LogDebug(
                "No document found for reference key-based field {FieldName} in {FromCollection} with field={Field}, value={Value}",
                property.Name, attribute.FromCollection, targetFieldName, compareValue);
            property.SetValue(entity, GetDefaultValue(property.PropertyType));
            return;
        }

        _logger.LogDebug("Found document for property {PropertyName}: {Document}", property.Name, document.ToJson());

        await SetFieldValue(entity, property, attribute, document);
    }

    /// <summary>
    /// Populates a denormalized field using the Query directly against the referenced collection.
    /// The query can reference @PropertyName and #PropertyName placeholders via substitution.
    /// The result is assigned to the destination property we are currently processing.
    /// </summary>
    private async Task PopulateFieldWithQueryWithFallback<TEntity>(TEntity entity, PropertyInfo property,
        DenormalizedAttribute attribute, Type entityType) where TEntity : BaseEntity
    {
        // PopulateFieldWithQuery already turns its own errors into defaults. This catch therefore
        // runs only when that method's own catch fails to set the value; it then tries setting the
        // default once more and logs if that fails too.
        try
        {
            await PopulateFieldWithQuery(entity, property, attribute, entityType);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Primary query-based population failed for field {FieldName} in {EntityType}. Attempting fallback methods.",
                property.Name, entityType.Name);

            // Fallback approach 1: Try to set default value
            try
            {
                var defaultValue = GetDefaultValue(property.PropertyType);
                property.SetValue(entity, defaultValue);
                _logger.LogInformation("Set default value for field {FieldName} in {EntityType} after query failure",
                    property.Name, entityType.Name);
                return;
            }
            catch (Exception fallbackEx)
            {
                _logger.LogError(fallbackEx, "Failed to set default value for field {FieldName} in {EntityType}",
                    property.Name, entityType.Name);
            }
        }
    }

    /// <summary>
    /// Enhanced reference key-based population with fallback mechanisms
    /// </summary>
    private async Task PopulateFieldWithReferenceKeyWithFallback<TEntity>(TEntity entity, PropertyInfo property,
        DenormalizedAttribute attribute, Type entityType) where TEntity : BaseEntity
    {
        // For the reference-key path this catch is the main error handler. An invalid cast of the
        // DbCentre, a missing DbCollectionAttribute, a driver error or a deserialization failure
        // in SetFieldValue all land here and leave the field at its default.
        try
        {
            await PopulateFieldWithReferenceKey(entity, property, attribute, entityType).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex,
                "Primary reference key-based population failed for field {FieldName} in {EntityType}. Attempting fallback methods.",
                property.Name, entityType.Name);

            // Fallback approach 1: Try to set default value
            try
            {
                var defaultValue = GetDefaultValue(property.PropertyType);
                property.SetValue(entity, defaultValue);
                _logger.LogInformation("Set default value for field {FieldName} in {EntityType} after reference key failure",
                    property.Name, entityType.Name);
                return;
            }
            catch (Exception fallbackEx)
            {
                _logger.LogError(fallbackEx, "Failed to set default value for field {FieldName} in {EntityType}",
                    property.Name, entityType.Name);
            }
        }
    }


    /// <summary>
    /// Sets the denormalized field value from the source document
    /// </summary>
    private async Task SetFieldValue<TEntity>(TEntity entity, PropertyInfo property,
        DenormalizedAttribute attribute, BsonDocument sourceDocument) where TEntity : BaseEntity
    {
        // The property is filled in one of three ways. The whole document can be deserialized into
        // the property type, or one named field can be converted with ConvertValue. For attributes
        // that are not DenormalizedFieldAttribute, the field whose name equals the C# property
        // name verbatim is read, with no naming convention applied.
        if (attribute is DenormalizedFieldAttribute fieldAttr)
        {
            if (fieldAttr.IsEntireDocument)
            {
                // If deserialization throws, the exception is not caught here. It reaches the
                // caller's handler, which sets the default value.
                var deserializedObject = BsonSerializer.Deserialize(sourceDocument, property.PropertyType);
                property.SetValue(entity, deserializedObject);

                // Nested entities are populated through the non-generic overload, so the chain
                // check applies and the nested object's runtime type picks the attributes. A
                // failure there is logged, and the deserialized object stays assigned.
                if (deserializedObject is BaseEntity nestedBaseEntity)
                {
                    try
                    {
                        await PopulateDenormalizedFieldsAsync(nestedBaseEntity);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex,
                            "Error populating nested denormalized fields for {NestedType} in property {PropertyName}",
                            nestedBaseEntity.GetType().Name, property.Name);
                    }
                }

                _logger.LogDebug("Populated field {FieldName} with entire document from {FromCollection}",
                    property.Name, attribute.FromCollection);
            }
            else
            {
                // Take a single field from the source document
                var fieldName = fieldAttr.GetFromField(property);
                // GetFromField decides which source field feeds this property. When the document
                // lacks that field, the property is reset to its default rather than left
                // unchanged; a field present with BSON null also ends at the default through
                // ConvertValue.
                if (sourceDocument.TryGetValue(fieldName, out var fieldValue))
                {
                    var convertedValue = ConvertValue(fieldValue, property.PropertyType);
                    property.SetValue(entity, convertedValue);

                    // A single field can itself hold an embedded entity, such as a sub-document
                    // converted into a BaseEntity subtype. It is then populated the same way as an
                    // entire-document result.
                    if (convertedValue is BaseEntity nestedBaseEntity)
                    {
                        try
                        {
                            await PopulateDenormalizedFieldsAsync(nestedBaseEntity);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex,
                                "Error populating nested denormalized fields for {NestedType} in property {PropertyName}",
                                nestedBaseEntity.GetType().Name, property.Name);
                        }
                    }

                    _logger.LogDebug(
                        "Populated field {FieldName} with value {Value} from field {FieldName} in {FromCollection}",
                        property.Name, convertedValue, fieldName, attribute.FromCollection);
                }
                else
                {
                    _logger.LogWarning("Field {FieldName} not found in document from {FromCollection} for field {PropertyName}",
                        fieldName, attribute.FromCollection, property.Name);
                    property.SetValue(entity, GetDefaultValue(property.PropertyType));
                }
            }
        }
        else
        {
            // Handle standard DenormalizedAttribute (fallback behavior)
            if (sourceDocument.TryGetValue(property.Name, out var fieldValue))
            {
                // Here the lookup name is the property name exactly as written. For example,
                // CustomerName does not find a snake-case source field customer_name, so the
                // default is set.
                var convertedValue = ConvertValue(fieldValue, property.PropertyType);
                property.SetValue(entity, convertedValue);
                _logger.LogDebug("Populated field {FieldName} with value {Value} from {FromCollection}",
                    property.Name, convertedValue, attribute.FromCollection);
            }
            else
            {
                _logger.LogWarning("Field {FieldName} not found in document from {FromCollection} for field {PropertyName}",
                    property.Name, attribute.FromCollection, property.Name);
                property.SetValue(entity, GetDefaultValue(property.PropertyType));
            }
        }
    }

    /// <summary>
    /// Enhanced collection denormalization processing with fallback support
    /// </summary>
    private async Task ProcessCollectionDenormalizationsWithFallback<TEntity>(TEntity entity,
        List<(PropertyInfo property, DenormalizedAttribute attribute)> collectionDenormalizations, Type type)
        where TEntity : BaseEntity
    {
        _logger.LogDebug("Processing {CollectionCount} collection denormalization fields for {EntityType}",
            collectionDenormalizations.Count, type.Name);

        // Each collection property gets its own try, so a failure resets only that property and
        // the loop continues. The reset uses GetDefaultValue, for example a new empty List<Order>
        // for a List<Order> property.
        foreach (var (property, attribute) in collectionDenormalizations)
        {
            try
            {
                await PopulateCollectionField(entity, property, attribute, type);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Primary collection population failed for field {FieldName} in {EntityType}. Attempting fallback methods.",
                    property.Name, type.Name);

                // Fallback: Set empty collection
                try
                {
                    var defaultValue = GetDefaultValue(property.PropertyType);
                    property.SetValue(entity, defaultValue);
                    _logger.LogInformation("Set empty collection for field {FieldName} in {EntityType} after collection population failure",
                        property.Name, type.Name);
                }
                catch (Exception fallbackEx)
                {
                    _logger.LogError(fallbackEx, "Failed to set empty collection for field {FieldName} in {EntityType}",
                        property.Name, type.Name);
                }
            }
        }
    }


    /// <summary>
    /// Collection denormalization processing without fallback handling
    /// </summary>
    private async Task ProcessCollectionDenormalizations<TEntity>(TEntity entity,
        List<(PropertyInfo property, DenormalizedAttribute attribute)> collectionDenormalizations, Type type)
        where TEntity : BaseEntity
    {
        // Works like the fallback variant but without a reset: a failing property is logged and
        // keeps whatever value it had before.
        _logger.LogDebug("Processing {CollectionCount} collection denormalization fields for {EntityType}",
            collectionDenormalizations.Count, type.Name);

        foreach (var (property, attribute) in collectionDenormalizations)
        {
            try
            {
                await PopulateCollectionField(entity, property, attribute, type);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex,
                    "Error populating collection denormalized field {FieldName} for entity {EntityType}",
                    property.Name, type.Name);
            }
        }
    }


    /// <summary>
    /// Populates a collection field from the target collection
    /// </summary>
    private async Task PopulateCollectionField<TEntity>(
        TEntity entity,
        PropertyInfo property,
        DenormalizedAttribute attribute,
        Type entityType)
        where TEntity : BaseEntity
    {
        // Query-based wins when both flags are set, so a collection attribute is filled by at most
        // one method. Single fields, by contrast, run both passes.
        var collectionReference = string.IsNullOrEmpty(attribute.CollectionReference)
            ? ""
            : $" (reference: {attribute.CollectionReference})";
        _logger.LogDebug(
            "Populating collection field {FieldName} from {CollectionName}{ReferenceInfo} for {EntityType}",
            property.Name, attribute.FromCollection, collectionReference, entityType.Name);

        // Check for query-based population first
        if (attribute.IsQueryBased)
        {
            await PopulateCollectionWithQuery(entity, property, attribute, entityType);
        }
        else if (attribute.IsPropertyBased)
        {
            await PopulateCollectionWithReferenceKey(entity, property, attribute, entityType);
        }
        else
        {
            _logger.LogWarning("Collection field {FieldName} has no valid denormalization method configured",
                property.Name);
        }
    }

    /// <summary>
    /// Populates collection field using MongoDB query
    /// </summary>
    private async Task PopulateCollectionWithQuery<TEntity>(
        TEntity entity,
        PropertyInfo property,
        DenormalizedAttribute attribute,
        Type entityType)
        where TEntity : BaseEntity
    {
        // An error anywhere in this method, including an unparsable query or sort, leaves an empty
        // collection rather than the previous contents.
        try
        {
            // Substitute query parameters and parse BSON
            var substitutedQuery = QueryParameterSubstitutionHelper.SubstituteParametersAsJson(
                attribute.Query.Query, entity);
            var filterBson = BsonDocument.Parse(substitutedQuery);

            // Query the target collection using BSON-based query
            var findQuery = ((MongoDbCentre)(object)_repository.DbCentre).GetBsonCollection(attribute.FromCollection)
                .Find(filterBson);

            // Apply sort if specified
            if (!string.IsNullOrWhiteSpace(attribute.Sort))
            {
                // The sort text is substituted from the entity in the same way as the query, so it
                // can refer to entity values. An invalid sort sends the whole lookup into the
                // catch, whereas the reference-key path only drops the sort.
                var sortBson = BsonDocument.Parse(
                    QueryParameterSubstitutionHelper.SubstituteParametersAsJson(attribute.Sort, entity));
                findQuery = findQuery.Sort(sortBson);
            }

            // Apply limit if specified
            if (attribute.Limit > 0)
            {
                // Only a positive Limit restricts the result; 0 or a negative value returns every
                // match.
                findQuery = findQuery.Limit(attribute.Limit);
            }

            var documents = await findQuery.ToListAsync();

            _logger.LogDebug(
                "Found {Count} documents in {CollectionName} for collection field {FieldName} using query",
                documents.Count, attribute.FromCollection, property.Name);

            // An empty result replaces the property with an empty List<T> or BaseEntityCollection.
            // For other property types SetEmptyCollection changes nothing, so the old value stays.
            if (!documents.Any())
            {
                SetEmptyCollection(entity, property);
                return;
            }

            await ConvertAndSetCollection(entity, property, documents);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error executing query-based collection denormalization for field {FieldName}",
                property.Name);
            SetEmptyCollection(entity, property);
        }
    }

    /// <summary>
    /// Populates collection field using reference key
    /// </summary>
    private async Task PopulateCollectionWithReferenceKey<TEntity>(
        TEntity entity,
        PropertyInfo property,
        DenormalizedAttribute attribute,
        Type entityType)
        where TEntity : BaseEntity
    {
        // The first parsed part names the property to read: on the entity for the @ form, or on
        // the object currently held by this collection property for the # form. Property lookups
        // here call Type.GetProperty directly instead of the cached GetPropertyByName.
        var referenceKey = attribute.ReferenceKey;

        // Parse the reference key to extract the FromFieldName
        var (fromFieldName, targetFieldName, isCurrentClass) = DenormalizedAttribute.ParseReferenceKey(referenceKey);

        // Get the value to match against in the target collection
        object referenceValue = null;

        if (isCurrentClass)
        {
            // Handle @ syntax - get value from current entity
            var sourceProperty = entityType.GetProperty(fromFieldName);
            if (sourceProperty == null)
            {
                _logger.LogWarning("Referenced property {PropertyName} not found in {EntityType}", fromFieldName,
                    entityType.Name);
                return;
            }

            referenceValue = sourceProperty.GetValue(entity);

            // For targetFieldName, use the source property name if not specified
            targetFieldName = targetFieldName ?? GetFieldNameFromProperty(sourceProperty);
        }
        else
        {
            // Handle # syntax - current property should contain a complex object
            var currentPropertyValue = property.GetValue(entity);
            if (currentPropertyValue == null)
            {
                _logger.LogDebug("Current property {PropertyName} is null, skipping collection population",
                    property.Name);
                return;
            }

            var currentPropertyType = currentPropertyValue.GetType();

            // Find the target field in the current complex object
            var targetProperty = currentPropertyType.GetProperty(fromFieldName);
            if (targetProperty == null)
            {
                _logger.LogWarning("Referenced property {PropertyName} not found in {PropertyType}", fromFieldName,
                    currentPropertyType.Name);
                return;
            }

            referenceValue = targetProperty.GetValue(currentPropertyValue);

            // For targetFieldName, use the target property name if not explicitly specified
            targetFieldName = targetFieldName ?? GetFieldNameFromProperty(targetProperty);
        }

        // Skip if reference value is null or default
        if (IsDefaultValue(referenceValue, referenceValue?.GetType() ?? typeof(object)))
        {
            _logger.LogDebug("Reference value is default, skipping collection population for {FieldName}",
                property.Name);
            return;
        }

        // Query the target collection using BSON-based query
        var mongoCollection = ((MongoDbCentre)(object)_repository.DbCentre).GetBsonCollection(attribute.FromCollection);

        object? compareValue = referenceValue;

        // The same ObjectId rule as for single fields applies. Only "_id" gets a parsed ObjectId,
        // other fields are matched against the hex string, and a blank or malformed id skips
        // population, leaving the property unchanged.
        if (referenceValue is DbObjectId)
        {
            var referenceObjectId = (DbObjectId)referenceValue;
            var referenceIdString = referenceObjectId.ToString();

            if (string.IsNullOrWhiteSpace(referenceIdString))
            {
                _logger.LogDebug(
                    "Skipping denormalized field {PropertyName} - empty ObjectId reference",
                    property.Name);
                return;
            }

            if (targetFieldName == "_id")
            {
                try
                {
                    compareValue = ObjectId.Parse(referenceIdString);
                }
                catch (FormatException ex)
                {
                    _logger.LogDebug(
                        "Skipping denormalized field {PropertyName} - invalid ObjectId format: {ObjectIdString}. Error: {Error}",
                        property.Name, referenceIdString, ex.Message);
                    return;
                }
            }
            else
            {
                compareValue = referenceIdString;
            }
        }

        // Eq matches documents whose field equals the value. For an array field, MongoDB's
        // equality also matches arrays that contain the value.
        var filter = Builders<BsonDocument>.Filter.Eq(targetFieldName, compareValue);
        var findQuery = mongoCollection.Find(filter);

        // Apply sort if specified
        if (!string.IsNullOrWhiteSpace(attribute.Sort))
        {
            // Sort errors are contained here: a bad sort is logged and the query runs unsorted.
            // This path substitutes with SubstituteParameters rather than the JSON variant used
            // elsewhere, and deserializes the result text into a BsonDocument.
            try
            {
                var sortDoc =
                    BsonSerializer.Deserialize<BsonDocument>(
                        QueryParameterSubstitutionHelper.SubstituteParameters(attribute.Sort, entity));
                findQuery = findQuery.Sort(sortDoc);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Invalid sort specification: {OrderBy}. Skipping sorting.",
                    attribute.Sort);
            }
        }

        // Apply limit if specified
        if (attribute.Limit > 0)
        {
            findQuery = findQuery.Limit(attribute.Limit);
        }

        // All matching documents are loaded into memory before conversion, so without a Limit
        // every match is materialized.
        var documents = await findQuery.ToListAsync();

        _logger.LogDebug(
            "Found {Count} documents in {CollectionName} for collection field {FieldName} using reference key {ReferenceKey}",
            documents.Count, attribute.FromCollection, property.Name,
            referenceKey);

        // No matches replace the property with an empty collection, which clears earlier contents
        // for the supported collection shapes.
        if (!documents.Any())
        {
            SetEmptyCollection(entity, property);
            return;
        }

        await ConvertAndSetCollection(entity, property, documents);
    }

    /// <summary>
    /// Gets the field name from a property, considering custom field attributes
    /// </summary>
    private string GetFieldNameFromProperty(PropertyInfo property)
    {
        // A non-blank DbField name is used verbatim. Otherwise the property name is converted with
        // the convention of the class that declares it, which for an inherited property is the
        // base class. Example: OrderDate on a snake-case class gives order_date, and on a
        // camel-case class gives orderDate.
        var dbFieldAttr = property.GetCustomAttribute<DbFieldAttribute>();
        if (dbFieldAttr != null && !string.IsNullOrWhiteSpace(dbFieldAttr.FieldName))
        {
            return dbFieldAttr.FieldName;
        }

        // Get naming convention from the entity class attribute
        var namingConvention = GetNamingConventionFromClass(property.DeclaringType);

        // Apply naming convention
        return ConvertToNamingConvention(property.Name, namingConvention);
    }


    /// <summary>
    /// Sets an empty collection for the property
    /// </summary>
    private void SetEmptyCollection<TEntity>(TEntity entity, PropertyInfo property) where TEntity : BaseEntity
    {
        // Only generic properties are changed. List, IList, ICollection and IEnumerable
        // definitions all receive a new List<T>, and BaseEntityCollection<T> receives a new
        // instance of the property type. Arrays, non-generic types and other generic types keep
        // their current value. The element type is always the first generic argument.
        var propertyType = property.PropertyType;

        // Handle different collection types
        if (propertyType.IsGenericType)
        {
            var genericTypeDef = propertyType.GetGenericTypeDefinition();
            var elementType = propertyType.GetGenericArguments()[0];

            if (genericTypeDef == typeof(List<>) ||
                genericTypeDef == typeof(IList<>) ||
                genericTypeDef == typeof(ICollection<>) ||
                genericTypeDef == typeof(IEnumerable<>))
            {
                // Create empty List<T>
                var emptyList = Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType))!;
                property.SetValue(entity, emptyList);
                _logger.LogDebug("Set empty List<{ElementType}> for field {FieldName}",
                    elementType.Name, property.Name);
            }
            else if (typeof(BaseEntityCollection<>).IsAssignableFrom(genericTypeDef))
            {
                // Create empty BaseEntityCollection
                var emptyCollection = Activator.CreateInstance(propertyType)!;
                property.SetValue(entity, emptyCollection);
                _logger.LogDebug("Set empty BaseEntityCollection<{ElementType}> for field {FieldName}",
                    elementType.Name, property.Name);
            }
        }
    }


    /// <summary>
    /// Converts BSON documents to entities and sets them in the collection property
    /// </summary>
    private async Task ConvertAndSetCollection<TEntity>(TEntity entity, PropertyInfo property,
        List<BsonDocument> documents) where TEntity : BaseEntity
    {
        // Requires a generic property type whose first type argument derives from BaseEntity.
        // Anything else is logged and the property is left unchanged, even though documents were
        // found.
        var propertyType = property.PropertyType;

        if (!propertyType.IsGenericType)
        {
            _logger.LogWarning("Collection property {PropertyName} is not a generic collection type", property.Name);
            return;
        }

        var elementType = propertyType.GetGenericArguments()[0];

        if (!typeof(BaseEntity).IsAssignableFrom(elementType))
        {
            _logger.LogWarning("Collection element type {ElementType} does not inherit from BaseEntity",
                elementType.Name);
            return;
        }

        // Convert BSON documents to entities
        var convertedEntities = new List<object>();
        // Documents are converted one by one. A document that cannot be turned into an element is
        // dropped, so the result can be shorter than the query result.
        foreach (var doc in documents)
        {
            try
            {
                // Deserialize using the BSON serializer
                var entity_item = BsonSerializer.Deserialize(doc, elementType);
                convertedEntities.Add(entity_item);
            }
            catch (BsonSerializationException ex)
            {
                // The manual mapping is attempted only for BsonSerializationException. Other
                // deserialization errors fall to the last catch and drop the document.
                _logger.LogWarning(ex, "BSON deserialization failed for {ElementType}. Attempting attribute-based fallback mapping.",elementType.Name);
                // Fallback: Manual mapping honoring DbFieldAttribute and naming convention when BSON deserialization fails
                try
                {
                    // Requires a public parameterless constructor; without one Activator throws
                    // and the outer catch drops the document. Field names follow the same
                    // precedence as GetFieldNameFromProperty, but the convention comes from the
                    // element type.
                    var manual = Activator.CreateInstance(elementType);
                    if (manual != null)
                    {
                        var instanceProps =
                            elementType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                                .Where(p => p.CanWrite);
                        // Throws when the element type has no DbCollectionAttribute anywhere in
                        // its hierarchy, which drops this document through the outer catch.
                        var namingConvention = GetNamingConventionFromClass(elementType);

                        foreach (var prop in instanceProps)
                        {
                            // Id is never copied in this mapping, so such an element keeps
                            // whatever Id its constructor gives. Its chain key during nested
                            // population is built from that value.
                            if (prop.Name == "Id") continue;

                            // Determine field name from attribute or naming convention
                            string fieldName = null;
                            var dbFieldAttr = prop.GetCustomAttribute<DbFieldAttribute>();
                            if (dbFieldAttr is { FieldName: { } nameVal } && !string.IsNullOrWhiteSpace(nameVal))
                            {
                                fieldName = nameVal;
                            }
                            else
                            {
                                fieldName = ConvertToNamingConvention(prop.Name, namingConvention);
                            }

                            if (doc.TryGetValue(fieldName, out var bsonVal))
                            {
                                // ConvertValue returns a default instead of throwing, so only
                                // SetValue errors are caught here. A failing property is skipped,
                                // and the remaining properties are still mapped.
                                var val = ConvertValue(bsonVal, prop.PropertyType);
                                try
                                {
                                    prop.SetValue(manual, val);
                                }
                                catch (Exception setEx)
                                {
                                    _logger.LogDebug(setEx,
                                        "Failed to set property {PropertyName} during fallback mapping for {ElementType}",
                                        prop.Name, elementType.Name);
                                }
                            }
                        }

                        convertedEntities.Add(manual);
                    }
                }
                catch (Exception mapEx)
                {
                    _logger.LogWarning(mapEx, "Fallback mapping failed for {ElementType}", elementType.Name);
                }
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Error deserializing document to {ElementType}", elementType.Name);
            }
        }

        // Populate denormalized fields for collection items
        foreach (var item in convertedEntities)
        {
            // Each converted item is populated through the non-generic overload, so the chain
            // check applies per item. A failure is logged, and the item is kept as converted.
            if (item is BaseEntity baseEntity)
            {
                try
                {
                    await PopulateDenormalizedFieldsAsync(baseEntity);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex,
                        "Error populating denormalized fields for collection item of type {ElementType}",
                        elementType.Name);
                }
            }
        }

        // Set the collection property
        if (!convertedEntities.Any())
        {
            // Set empty collection
            SetEmptyCollection(entity, property);
            // If every document was dropped during conversion, the property has been emptied just
            // as when the query found nothing.
            return;
        }

        var genericTypeDef = propertyType.GetGenericTypeDefinition();

        // Handle different collection types
        if (genericTypeDef == typeof(List<>) ||
            genericTypeDef == typeof(IList<>) ||
            genericTypeDef == typeof(ICollection<>) ||
            genericTypeDef == typeof(IEnumerable<>))
        {
            // Create List<T> for interface types
            var listType = typeof(List<>).MakeGenericType(elementType);
            // For List and the three interfaces, a List<T> of the element type is built and filled
            // through its Add method by reflection, because the items are held as object. Example:
            // an ICollection<Order> property receives a List<Order> holding the converted orders
            // in the order the documents were read.
            var list = Activator.CreateInstance(listType)!;
            var addMethod = listType.GetMethod("Add")!;

            foreach (var item in convertedEntities)
            {
                addMethod.Invoke(list, [item]);
            }

            property.SetValue(entity, list);
            _logger.LogDebug("Populated List<{ElementType}> field {FieldName} with {Count} items",
                elementType.Name, property.Name, convertedEntities.Count);
        }
        else if (typeof(BaseEntityCollection<>).MakeGenericType(elementType).IsAssignableFrom(propertyType))
        {
            // Handle BaseEntityCollection<T> types
            var collection = Activator.CreateInstance(propertyType)!;
            // The check above uses BaseEntityCollection closed over the element type, so
            // subclasses of it qualify. A public Add is preferred; AddRange is used only when no
            // Add is found and receives the whole converted list in one call. If neither exists,
            // an empty collection instance is assigned.
            var addMethod = propertyType.GetMethod("Add") ?? propertyType.GetMethod("AddRange");

            if (addMethod != null)
            {
                if (addMethod.Name == "AddRange")
                {
                    addMethod.Invoke(collection, [convertedEntities]);
                }
                else
                {
                    foreach (var item in convertedEntities)
                    {
                        addMethod.Invoke(collection, [item]);
                    }
                }
            }

            property.SetValue(entity, collection);
            _logger.LogDebug("Populated BaseEntityCollection<{ElementType}> field {FieldName} with {Count} items",
                elementType.Name, property.Name, convertedEntities.Count);
        }
        else
        {
            // Other generic shapes, such as a HashSet<T> property, are only logged, and the
            // property keeps its previous value.
            _logger.LogWarning("Unsupported collection type {PropertyType} for field {PropertyName}",
                propertyType.Name, property.Name);
        }
    }

    /// <summary>
    /// Refreshes denormalized fields for a specific entity in the database
    /// </summary>
    /// <typeparam name="TEntity">The entity type</typeparam>
    /// <param name="entityId">The ID of the entity to refresh</param>
    /// <returns>The refreshed entity, or null if not found</returns>
    public async Task<TEntity> RefreshEntityAsync<TEntity>(string entityId) where TEntity : BaseEntity
    {
        try
        {
            var entity = await _repository.GetEntityByIdAsync<TEntity>(entityId);
            if (entity == null)
            {
                _logger.LogWarning("Entity {EntityType} with ID {EntityId} not found for refresh",
                    typeof(TEntity).Name, entityId);
                return null;
            }

            // Attributes are read from TEntity, not from the loaded object's runtime type, and no
            // chain key is recorded for the refreshed entity.
            await PopulateDenormalizedFieldsAsyncGeneric(entity);

            // Update the entity in database with refreshed data
            var updateResult = await _repository.UpdateEntityAsync(entity);
            // A failed update is only logged and the populated entity is still returned, so a
            // non-null result does not prove the database changed.
            if (updateResult)
            {
                _logger.LogDebug("Refreshed denormalized fields for entity {EntityType} with ID {EntityId}",
                    typeof(TEntity).Name, entityId);
            }
            else
            {
                _logger.LogWarning(
                    "Failed to update entity {EntityType} with ID {EntityId} after refreshing denormalized fields",
                    typeof(TEntity).Name, entityId);
            }

            return entity;
        }
        catch (Exception ex)
        {
            // Any exception, whether from the load, the population or the update, yields null,
            // which is the same result as a missing entity.
            _logger.LogError(ex, "Error refreshing entity {EntityType} with ID {EntityId}",
                typeof(TEntity).Name, entityId);
            return null;
        }
    }

    /// <summary>
    /// Bulk refreshes denormalized fields for multiple entities
    /// </summary>
    /// <typeparam name="TEntity">The entity type</typeparam>
    /// <param name="entityIds">The IDs of entities to refresh</param>
    /// <returns>List of refreshed entities</returns>
    public async Task<List<TEntity>> RefreshEntitiesAsync<TEntity>(IEnumerable<string> entityIds)
        where TEntity : BaseEntity
    {
        var refreshedEntities = new List<TEntity>();

        // Entities are refreshed one after another. Missing or failed ones are left out, so the
        // result can be shorter than the input and positions do not line up with entityIds. The
        // total in the log comes from enumerating entityIds a second time.
        foreach (var entityId in entityIds)
        {
            var refreshed = await RefreshEntityAsync<TEntity>(entityId);
            if (refreshed != null)
                refreshedEntities.Add(refreshed);
        }

        _logger.LogInformation("Refreshed {RefreshedCount} out of {TotalCount} entities of type {EntityType}",
            refreshedEntities.Count, entityIds.Count(), typeof(TEntity).Name);

        return refreshedEntities;
    }


    /// <summary>
    /// Gets all properties with DenormalizedAttribute for a type
    /// </summary>
    private List<(PropertyInfo property, DenormalizedAttribute attribute)> GetDenormalizedProperties(Type type)
    {
        // The cache lookup and the fill are not one atomic step, so two threads may both scan a
        // new type; the later write wins, and both lists hold the same entries. The returned list
        // instance is shared by every caller for that type and must not be modified.
        if (_denormPropsCache.TryGetValue(type, out var cached))
        {
            return cached;
        }

        // Only public instance properties are scanned. GetCustomAttribute<DenormalizedAttribute>
        // also matches attributes derived from it, which is how field and collection attributes
        // end up in this list.
        var properties = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var result = new List<(PropertyInfo property, DenormalizedAttribute attribute)>();

        foreach (var p in properties)
        {
            var attr = p.GetCustomAttribute<DenormalizedAttribute>();
            if (attr == null) continue;

            _logger.LogDebug(
                "Processing {AttributeType} for {PropertyName}: FromCollection='{FromCollection}', ReferenceKey='{ReferenceKey}', Query='{Query}', IsQueryBased={IsQueryBased}",
                attr.GetType().Name, p.Name,
                attr.FromCollection, attr.ReferenceKey, attr.Query, attr.IsQueryBased);
            result.Add((p, attr));
        }

        _denormPropsCache[type] = result;
        return result;
    }

    /// <summary>
    /// Determines if a value is considered the default/empty value for its type
    /// </summary>
    /// <param name="value">The value to check</param>
    /// <param name="type">The type of the value</param>
    /// <returns>True if the value is default/empty, false otherwise</returns>
    private static bool IsDefaultValue(object value, Type type)
    {
        // Null counts as default for reference types and for Nullable<T>; for a non-nullable value
        // type, null returns false. Non-null values are compared with the zero of the given type.
        // When a nullable type is passed with a boxed value, the Nullable case unwraps it; for
        // example, type int? with value 0 recurses as int and returns true.
        if (value == null)
            return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;

        // The last case compares with a newly created instance of the type. For a struct this is
        // its zeroed value; for a reference type it runs the parameterless constructor, and a type
        // without one makes Activator throw.
        return type switch
        {
            Type t when t == typeof(long) => (long)value == 0L,
            Type t when t == typeof(int) => (int)value == 0,
            Type t when t == typeof(short) => (short)value == 0,
            Type t when t == typeof(byte) => (byte)value == 0,
            Type t when t == typeof(ulong) => (ulong)value == 0UL,
            Type t when t == typeof(uint) => (uint)value == 0u,
            Type t when t == typeof(ushort) => (ushort)value == 0,
            Type t when t == typeof(sbyte) => (sbyte)value == 0,
            Type t when t == typeof(float) => (float)value == 0f,
            Type t when t == typeof(double) => (double)value == 0d,
            Type t when t == typeof(decimal) => (decimal)value == 0m,
            Type t when t == typeof(bool) => !(bool)value,
            Type t when t == typeof(char) => (char)value == '\0',
            Type t when t == typeof(string) => string.IsNullOrEmpty((string)value),
            Type t when t == typeof(Guid) => (Guid)value == Guid.Empty,
            Type t when t == typeof(DateTime) => (DateTime)value == default,
            Type t when t == typeof(DateTimeOffset) => (DateTimeOffset)value == default,
            Type t when t == typeof(TimeSpan) => (TimeSpan)value == default,
            Type t when Nullable.GetUnderlyingType(t) != null =>
                IsDefaultValue(value, Nullable.GetUnderlyingType(t)!),
            _ => value.Equals(Activator.CreateInstance(type)) // Generic fallback
        };
    }

    /// <summary>
    /// Converts BsonValue to the target type
    /// </summary>
    private object ConvertValue(object value, Type targetType)
    {
        // Conversion problems do not escape: the outer catch logs them and returns GetDefaultValue
        // for the target type. BsonValue inputs are tested against the target type in a fixed
        // order, and BSON null always yields the default, for example null for int? and 0 for int.
        if (value == null) return null;

        try
        {
            // Handle nullable types
            var underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;

            // Handle BsonValue conversions
            if (value is BsonValue bsonValue)
            {
                if (bsonValue.IsBsonNull)
                    return GetDefaultValue(targetType);

                // Convert based on BSON type
                if (underlyingType == typeof(string))
                    return bsonValue.AsString;
                // The As accessors throw when the BSON type differs, such as a BSON int read into
                // a string property, which ends at the default. The To methods also accept other
                // numeric BSON types, such as a BSON double read into an int.
                if (underlyingType == typeof(int))
                    return bsonValue.ToInt32();
                if (underlyingType == typeof(long))
                    return bsonValue.ToInt64();
                if (underlyingType == typeof(decimal))
                    return bsonValue.ToDecimal();
                if (underlyingType == typeof(bool))
                    return bsonValue.AsBoolean;
                if (underlyingType == typeof(DateTime))
                    return bsonValue.ToUniversalTime();
                // Guids are read only from strings. A BSON binary GUID makes AsString throw, which
                // yields the default.
                if (underlyingType == typeof(Guid))
                    return Guid.Parse(bsonValue.AsString);
                if (underlyingType == typeof(ObjectId))
                {
                    // Handle ObjectId type directly
                    if (bsonValue.IsObjectId)
                        return bsonValue.AsObjectId;
                    if (bsonValue.IsString)
                        return ObjectId.Parse(bsonValue.AsString);
                    _logger.LogWarning("Cannot convert BsonValue of type {BsonType} to ObjectId", bsonValue.BsonType);
                    return GetDefaultValue(targetType);
                }

                if (underlyingType == typeof(DbObjectId))
                {
                    // Handle DbObjectId conversion
                    // Source: BSON contains ObjectId, whose .ToString() yields the 24-char hex representation
                    // Target: DbObjectId instance constructed from that hex string
                    if (bsonValue.IsObjectId)
                    {
                        // Convert MongoDB ObjectId to DbObjectId using the hex representation
                        return new DbObjectId(bsonValue.AsObjectId.ToString());
                    }

                    if (bsonValue.IsString)
                    {
                        var stringValue = bsonValue.AsString;
                        // Only the length is checked here: any 24-character string becomes a
                        // DbObjectId, and other lengths become the default.
                        if (stringValue.Length == 24) // Valid ObjectId hex string representation
                        {
                            return new DbObjectId(stringValue);
                        }
                        else
                        {
                            // Invalid ObjectId format (e.g., creator names stored in creator_id field)
                            _logger.LogWarning(
                                "Cannot convert string '{StringValue}' to DbObjectId - not a valid ObjectId format",
                                stringValue);
                            return GetDefaultValue(targetType);
                        }
                    }

                    if (bsonValue.IsInt32 || bsonValue.IsInt64)
                    {
                        // Legacy ID format as integer - cannot convert to ObjectId, return default
                        _logger.LogWarning(
                            "Cannot convert integer {IntValue} to DbObjectId - legacy integer IDs cannot be converted to ObjectIds",
                            bsonValue.ToString());
                        return GetDefaultValue(targetType);
                    }

                    _logger.LogWarning("Cannot convert BsonValue of type {BsonType} to DbObjectId", bsonValue.BsonType);
                    return GetDefaultValue(targetType);
                }

                // Handle enums
                if (underlyingType.IsEnum)
                {
                    try
                    {
                        // First try to parse as enum string
                        if (Enum.TryParse(underlyingType, value.ToString(), out var enumValue))
                            return enumValue;

                        // Try to convert as numeric value
                        var numericValue = Convert.ToInt32(value);
                        // The enum is first parsed from the value's text, which accepts member
                        // names and numeric text. The numeric conversion is a second attempt when
                        // that parse fails, and its failure returns the default.
                        return Enum.ToObject(underlyingType, numericValue);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error parsing enum value {Value} to type {EnumType}",
                            value, underlyingType.Name);
                        return GetDefaultValue(targetType);
                    }
                }

                // A scalar or an array is no document: it is read from its JSON form by the target type's serializer
                if (!bsonValue.IsBsonDocument)
                    return BsonSerializer.Deserialize(bsonValue.ToJson(), underlyingType);

                // Use BSON serializer for complex types
                var bsonDocument = bsonValue.ToBsonDocument();
                // Embedded documents go through the serializer registered for the target type. A
                // document that does not fit throws, and the outer catch returns the default.
                return BsonSerializer.Deserialize(bsonDocument, underlyingType);
            }

            // Handle direct assignments for compatible types
            if (underlyingType.IsAssignableFrom(value.GetType()))
                return value;

            // Handle common conversions
            if (underlyingType == typeof(string))
                return value.ToString();
            // Outside BSON, only int-to-long widening and long-to-int narrowing are special-cased.
            // The narrowing cast is unchecked by default, so 4294967297 keeps only its low 32 bits
            // and becomes 1.
            if (underlyingType == typeof(long) && value is int intVal)
                return (long)intVal;
            if (underlyingType == typeof(int) && value is long longVal)
                return (int)longVal;

            // Handle enums for non-BsonValue inputs
            if (underlyingType.IsEnum)
            {
                try
                {
                    // First try to parse as enum string
                    if (Enum.TryParse(underlyingType, value.ToString(), out var enumValue))
                        return enumValue;

                    // Try to convert as numeric value
                    var numericValue = Convert.ToInt32(value);
                    return Enum.ToObject(underlyingType, numericValue);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error parsing enum value {Value} to type {EnumType}",
                        value, underlyingType.Name);
                    return GetDefaultValue(targetType);
                }
            }

            // Use Convert.ChangeType as fallback
            return Convert.ChangeType(value, underlyingType);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error converting value {Value} to type {TargetType}",
                value, targetType.Name);
            return GetDefaultValue(targetType);
        }
    }

    /// <summary>
    /// Gets the default value for a type
    /// </summary>
    private object GetDefaultValue(Type type)
    {
        // Returns null for Nullable<T>, a zeroed instance for other value types, a new instance of
        // the type itself for List<T> and BaseEntityCollection<T>, a zero-length array for arrays,
        // and null for every other reference type. If creating an instance throws, the catch logs
        // the error and returns null.
        try
        {
            // Handle nullable types
            if (Nullable.GetUnderlyingType(type) != null)
                return null;

            // Handle value types
            if (type.IsValueType)
                return Activator.CreateInstance(type);

            // Handle collections - both IEnumerable interfaces and BaseEntityCollection
            if (type.IsGenericType)
            {
                var genericTypeDef = type.GetGenericTypeDefinition();
                if (genericTypeDef == typeof(List<>) ||
                    genericTypeDef == typeof(IList<>) ||
                    genericTypeDef == typeof(ICollection<>))
                {
                    return Activator.CreateInstance(type);
                }

                // Check if it's a BaseEntityCollection<T> or derived class
                if (typeof(BaseEntityCollection<>).IsAssignableFrom(genericTypeDef))
                {
                    return Activator.CreateInstance(type);
                }
            }

            // Handle arrays
            if (type.IsArray)
            {
                // Example: a string[] property receives a new string[0], not null.
                return Array.CreateInstance(type.GetElementType()!, 0);
            }

            // Other reference types default to null
            return default;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error creating default value for type {TypeName}", type.Name);
            return default;
        }
    }


    /// <summary>
    /// Retrieves an entity by its ID (proxy method to access DataRepository functionality)
    /// </summary>
    /// <typeparam name="TEntity">The entity type</typeparam>
    /// <param name="id">The entity ID</param>
    /// <returns>The entity or null if not found</returns>
    public Task<TEntity> GetEntityByIdAsync<TEntity>(string id) where TEntity : BaseEntity
    {
        // Passes straight through to the repository; the loaded entity is returned without any
        // denormalized population.
        return _repository.GetEntityByIdAsync<TEntity>(id);
    }

    /// <summary>
    /// Helper for query substitution: converts CLR types to BSON-safe JSON literals.
    /// </summary>
    private static string ConvertToMongoValue(object? value)
    {
        // Produces a JSON literal that is spliced into a filter string and later read by
        // BsonDocument.Parse, which also accepts the shell forms ObjectId("...") and
        // ISODate("...") used below. Examples: true gives true, 42 gives 42, and a Guid becomes a
        // quoted string.
        if (value is null) return "null";

        // The date formats append a literal Z. The enum case unboxes to int, so an enum whose
        // underlying type is not int throws, which ends at the field's default in the caller.
        // Unsigned integers, sbyte and all other types fall to the last case and become quoted,
        // escaped strings.
        return value switch
        {
            string str => $"\"{EscapeJsonString(str)}\"",
            int or long or short or byte => value.ToString(),
            float or double or decimal => value.ToString(),
            bool b => b.ToString().ToLower(),
            DateTime dt => $"ISODate(\"{dt:yyyy-MM-ddTHH:mm:ss.fffZ}\")",
            DateTimeOffset dto => $"ISODate(\"{dto:yyyy-MM-ddTHH:mm:ss.fffZ}\")",
            DbObjectId oid => $"ObjectId(\"{oid}\")",
            Guid guid => $"\"{guid}\"",
            Enum enumValue => ((int)(object)enumValue).ToString(), // Convert enum to its integer value
            _ => $"\"{EscapeJsonString(value.ToString() ?? "")}\"" // Fallback for other types
        };
    }

    /// <summary>
    /// Escapes JSON string values
    /// </summary>
    private static string EscapeJsonString(string input)
    {
        // Backslashes are doubled first, so the backslashes added for quotes and control
        // characters are not doubled again. Example: the text a"b becomes a\"b, and C:\x becomes
        // C:\\x.
        if (string.IsNullOrEmpty(input))
            return input;

        return input
            .Replace("\\", "\\\\") // Escape backslashes first
            .Replace("\"", "\\\"") // Escape quotes
            .Replace("\n", "\\n") // Escape newlines
            .Replace("\r", "\\r") // Escape carriage returns
            .Replace("\t", "\\t"); // Escape tabs
    }

    /// <summary>
    /// Gets the DbNamingConvention from the DbCollection attribute on the class level
    /// </summary>
    private static DbNamingConvention GetNamingConventionFromClass(Type? type)
    {
        // A null type gives snake case without touching the cache. Otherwise the class and then
        // each base class up to object is checked for DbCollectionAttribute; the first one found
        // decides, and the result is cached under the requested type. When none is found,
        // InvalidOperationException is thrown on every call, because failures are not cached.
        if (type != null && _namingConventionCache.TryGetValue(type, out var cachedNc))
        {
            return cachedNc;
        }
        if (type == null)
            return DbNamingConvention.SnakeCase; // Default
            
        // Walk up the inheritance hierarchy to find DbCollectionAttribute
        var currentType = type;
        while (currentType != null && currentType != typeof(object))
        {
            var dbCollectionAttr = currentType.GetCustomAttribute<DbCollectionAttribute>();
            if (dbCollectionAttr != null)
            {
                var nc = dbCollectionAttr.NamingConvention;
                _namingConventionCache[type] = nc;
                return nc;
            }
            currentType = currentType.BaseType;
        }

        // Throw exception if no DbCollectionAttribute found
        throw new InvalidOperationException(
            $"Class {type.Name} or any of its base classes must have DbCollectionAttribute to determine field naming convention");
    }

    /// <summary>
    /// Converts a string to the specified naming convention
    /// </summary>
    private static string ConvertToNamingConvention(string input, DbNamingConvention convention)
    {
        if (string.IsNullOrEmpty(input))
            return input;

        // Unknown enum values fall back to snake case, which is also the default for a null type.
        return convention switch
        {
            DbNamingConvention.SnakeCase => ToSnakeCase(input),
            DbNamingConvention.CamelCase => ToCamelCase(input),
            DbNamingConvention.PascalCase => ToPascalCase(input),
            _ => ToSnakeCase(input)
        };
    }


    /// <summary>
    /// Converts snake_case back to PascalCase
    /// </summary>
    private static string ToPascalCase(string snakeCase)
    {
        // Example: order_line_id splits into order, line and id and becomes OrderLineId. Empty
        // parts from doubled or edge underscores are dropped, an input made only of underscores is
        // returned unchanged, and letters after each part's first keep their case.
        if (string.IsNullOrEmpty(snakeCase))
            return snakeCase;

        // Split by underscores and capitalize first letter of each part
        var parts = snakeCase.Split(['_'], StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return snakeCase;

        var result = new StringBuilder();
        foreach (var part in parts)
        {
            if (!string.IsNullOrEmpty(part))
            {
                result.Append(char.ToUpperInvariant(part[0]) + part.Substring(1));
            }
        }

        return result.ToString();
    }

    /// <summary>
    /// Converts PascalCase string to snake_case
    /// </summary>
    private static string ToSnakeCase(string pascalCase)
    {
        if (string.IsNullOrEmpty(pascalCase))
            return pascalCase;

        var result = new StringBuilder();

        // An underscore goes before every uppercase letter except at index 0, with no grouping of
        // capitals: CustomerId becomes customer_id, ID becomes i_d, and HTMLPage becomes
        // h_t_m_l_page. Digits are copied as they are, so Address2Line becomes address2_line.
        for (int i = 0; i < pascalCase.Length; i++)
        {
            var c = pascalCase[i];

            // Add underscore before uppercase letters (except the first character)
            if (char.IsUpper(c) && i > 0)
            {
                result.Append('_');
            }

            result.Append(char.ToLowerInvariant(c));
        }

        return result.ToString();
    }

    /// <summary>
    /// Converts PascalCase string to camelCase
    /// </summary>
    private static string ToCamelCase(string pascalCase)
    {
        // Only the first character is lowered: CustomerId becomes customerId and ID becomes iD. A
        // name that already starts in lowercase is returned unchanged.
        if (string.IsNullOrEmpty(pascalCase))
            return pascalCase;

        // Convert first character to lowercase for camelCase
        if (char.IsUpper(pascalCase[0]))
        {
            var camelCase = char.ToLowerInvariant(pascalCase[0]) + pascalCase.Substring(1);
            return camelCase;
        }
        
        // For other fields, keep as-is
        return pascalCase;
    }

    /// <summary>
    /// Gets a property by name from a specific type using reflection
    /// </summary>
    private PropertyInfo? GetPropertyByName(Type type, string propertyName)
    {
        // Type.GetProperty with only a name searches public instance and static properties by
        // exact name. Concurrent first lookups may both reflect; they produce the same result, so
        // the later write changes nothing.
        var key = (type, propertyName);
        if (_propByNameCache.TryGetValue(key, out var cached))
        {
            return cached;
        }
        var prop = type.GetProperty(propertyName);
        _propByNameCache[key] = prop;
        return prop;
    }

    /// <summary>
    /// Validates that all denormalized properties have been properly populated
    /// This ensures the resilient approach completed successfully
    /// </summary>
    private async Task ValidatePropertyPopulation<TEntity>(TEntity entity,
        List<(PropertyInfo property, DenormalizedAttribute attribute)> denormalizedProperties) where TEntity : BaseEntity
    {
        // This method only logs; nothing is thrown and no value is changed. Each marked property
        // is classed by whether its value counts as default and whether IsPropertyRequired marks
        // it required: required and default becomes an error, optional and default becomes a
        // warning.
        var validationErrors = new List<string>();
        var validationWarnings = new List<string>();

        foreach (var (property, attribute) in denormalizedProperties)
        {
            try
            {
                var currentValue = property.GetValue(entity);
                // Defaults follow IsDefaultValue with the declared property type, so a required
                // bool set to false, or an int that legitimately holds 0, is reported as not
                // populated. Example: an int OrderCount of 0 produces an error entry.
                var isDefaultValue = IsDefaultValue(currentValue, property.PropertyType);
                var isRequired = IsPropertyRequired(property);

                if (isRequired && isDefaultValue)
                {
                    validationErrors.Add(
                        $"Required denormalized property '{property.Name}' is not populated (has default value)");
                }
                else if (!isRequired && isDefaultValue)
                {
                    // Optional property with default value - this is acceptable
                    validationWarnings.Add(
                        $"Optional denormalized property '{property.Name}' is not populated (has default value)");
                }
                else
                {
                    _logger.LogDebug("Denormalized property '{PropertyName}' is properly populated",
                        property.Name);
                }
            }
            catch (Exception ex)
            {
                // A failure while reading or testing a property, such as a getter that throws, is
                // recorded as an error for that property, and the loop continues.
                validationErrors.Add($"Error validating property '{property.Name}': {ex.Message}");
            }
        }

        // Log validation results
        if (validationErrors.Any())
        {
            _logger.LogError(
                "Property population validation failed for {EntityType} with {ErrorCount} errors: {Errors}",
                typeof(TEntity).Name, validationErrors.Count,
                string.Join("; ", validationErrors));
        }

        if (validationWarnings.Any())
        {
            _logger.LogWarning(
                "Property population validation completed for {EntityType} with {WarningCount} warnings: {Warnings}",
                typeof(TEntity).Name, validationWarnings.Count,
                string.Join("; ", validationWarnings));
        }

        if (!validationErrors.Any() && !validationWarnings.Any())
        {
            _logger.LogDebug(
                "All denormalized properties are properly populated for {EntityType}",
                typeof(TEntity).Name);
        }

        // Note: We don't throw exceptions for validation failures during population
        // This allows the resilient approach to continue and try to populate what it can
        // The logging will help identify issues for debugging and improvement
    }

    /// <summary>
    /// Determines if a property is required to be populated (value types without default or non-nullable reference types)
    /// </summary>
    private static bool IsPropertyRequired(PropertyInfo property)
    {
        // Value types that aren't nullable are required
        if (property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) == null)
        {
            // Every non-nullable value type counts as required, so an int, bool or struct property
            // is checked against its zero value in the validation pass.
            return true;
        }

        // Reference types that aren't nullable are required
        if (!property.PropertyType.IsValueType &&
            property.GetCustomAttribute<System.Runtime.CompilerServices.NullableAttribute>() == null)
        {
            // Reference-typed properties count as required unless the property itself carries
            // System.Runtime.CompilerServices.NullableAttribute; only the property's own
            // attributes are examined.
            return true;
        }

        // Reached only for Nullable<T> value types and for reference types whose property carries
        // that attribute.
        return false;
    }

}
