/*
 * Fills properties marked with a DenormalizedAttribute by reflection. For each one it builds a
 * MongoDB filter, either from the attribute's query or from a reference key read off the entity,
 * runs it through the repository, and writes back one field, the whole first document, or a typed
 * list of entities. Both public populate methods end in PopulateDenormalizedFieldsAsyncGeneric,
 * which fills single-field attributes before collection attributes and then only logs which
 * properties stayed at defaults. Lookup failures end in a type default rather than an exception.
 * Entity-valued results are filled recursively by the same path, and static caches are shared by
 * all instances.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TorroZo.Data;
using TorroZo.Data.Platform.Restme;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Services.Platform.Restme;

/// <summary>
/// Service for automatically populating denormalized fields in entities
/// </summary>
/// <typeparam name="T">Type of DbCentre</typeparam>
public class DataPopulationService<T> where T : DbCentre
{
    /// <summary>
    /// Every lookup, load by ID and save goes through this repository; the service keeps no other
    /// connection and holds no per-entity state, so one instance can serve many calls.
    /// </summary>
    private readonly DataPopulationRepository<T> _repository;
    private readonly ILogger<DataPopulationService<T>> _logger;
    
    /// <summary>
    /// Initialize a new instance of DataPopulationService
    /// </summary>
    /// <param name="repository">Repository for data access</param>
    /// <param name="logger">Logger instance</param>
    public DataPopulationService(
        DataPopulationRepository<T> repository,
        ILogger<DataPopulationService<T>> logger)
    {
        _repository = repository;
        _logger = logger;
    }
    

    /// <summary>
    /// Custom JSON deserializer that handles MongoDB Shell syntax
    /// </summary>
    /// <param name="json">JSON string to deserialize</param>
    /// <returns>Deserialized dictionary</returns>
    private static Dictionary<string, object> DeserializeFlexibleJson(string json)
    {
        // Null or empty text gives an empty dictionary, so merging it with a reference query
        // yields just the reference key.
        if (string.IsNullOrEmpty(json))
        {
            return new Dictionary<string, object>();
        }

        // First, normalize the JSON by replacing single quotes with double quotes
        string normalizedJson = json.Replace("'", "\"");
        
        // Handle MongoDB ObjectId constructor syntax: ObjectId("value") -> "value"
        normalizedJson = Regex.Replace(normalizedJson, @"ObjectId\(""([^""]+)""\)", "\"$1\"");
        
        // Quotes are swapped before the regex runs, so the pattern only needs the double-quoted
        // form: {'owner':ObjectId('abc')} becomes {"owner":"abc"}. Values in the returned
        // dictionary are JsonElement instances. A parse failure is rethrown as JsonException
        // carrying both the raw and the normalised text, and the caller's catch handles it.
        try
        {
            // Deserialize returns null when the text is the JSON literal null; the coalesce turns
            // that into an empty dictionary so callers can enumerate the result without a null
            // check.
            return JsonSerializer.Deserialize<Dictionary<string, object>>(normalizedJson) ?? new Dictionary<string, object>();
        }
        catch (JsonException ex)
        {
            // If normalization fails, throw an exception with details
            throw new JsonException($"Failed to deserialize JSON. Original: '{json}', Normalized: '{normalizedJson}'", ex);
        }
    }

    /// <summary>
    /// Validates that all denormalized fields can be populated for a given entity type
    /// </summary>
    /// <typeparam name="TEntity">Type of entity to validate</typeparam>
    public void ValidateDenormalizedFields<TEntity>() where TEntity : BaseEntity
    {
        // Closes over the compile-time type and delegates to the Type overload, which holds all
        // the logic.
        ValidateDenormalizedFields(typeof(TEntity));
    }
    
    /// <summary>
    /// Validates that all denormalized fields can be populated for a given entity type
    /// </summary>
    /// <param name="type">Type of entity to validate</param>
    public void ValidateDenormalizedFields(Type type)
    {
        // Types outside BaseEntity are skipped with a debug log instead of an exception, so
        // callers may pass any type from a scan.
        if (!typeof(BaseEntity).IsAssignableFrom(type))
        {
            _logger.LogDebug("Skipping validation for type {TypeName} as it doesn't inherit from BaseEntity", type.Name);
            return;
        }
        
        // Fields are grouped by the pair (FromCollection, CollectionReference), so two properties
        // that read from the same collection through the same reference are reported together.
        // Validation only logs the groups and each field's attribute type; it runs no query and
        // throws on nothing.
        var denormalizedGroups = GetDenormalizedProperties(type)
            .GroupBy(f => (f.attribute.FromCollection, f.attribute.CollectionReference));
        
        foreach (var group in denormalizedGroups)
        {
            var fromCollection = group.Key.FromCollection;
            var collectionReference = group.Key.CollectionReference;
            var fieldList = group.ToList();
            
            _logger.LogInformation("Validating collection '{CollectionName}' with reference '{CollectionReference}' for type {TypeName}. Found {FieldCount} fields.", 
                fromCollection, collectionReference ?? "null", type.Name, fieldList.Count);
            
            foreach (var (propertyInfo, attribute) in fieldList)
            {
                _logger.LogInformation("Field '{FieldName}': AttributeType={AttributeType}", 
                    propertyInfo.Name, attribute.GetType().Name);
            }
        }
    }
    
    /// <summary>
    /// Populates denormalized properties for an entity
    /// </summary>
    /// <param name="entity">Entity instance</param>
    /// <returns>Task</returns>
    public async Task PopulateDenormalizedPropertiesAsync(BaseEntity entity)
    {
        // A null entity returns quietly here, while the generic method logs a warning for the same
        // case.
        if (entity == null)
            return;
            
        // Use reflection to call the generic method with the correct type
        var populateDenormalizedMethod = typeof(DataPopulationService<T>)
            .GetMethod(nameof(PopulateDenormalizedFieldsAsyncGeneric));
            
        // The generic method is closed over entity.GetType(), not the declared type, so attributes
        // declared on a derived class are found even when the caller holds the entity as a
        // BaseEntity. For example, an Order passed in as BaseEntity is processed with TEntity =
        // Order. Nested entities and collection items are routed through here for the same reason.
        // The name lookup finds a single method because PopulateDenormalizedFieldsAsyncGeneric has
        // no overloads.
        if (populateDenormalizedMethod != null)
        {
            var task = (Task)populateDenormalizedMethod
                .MakeGenericMethod(entity.GetType())
                .Invoke(this, new object[] { entity });
                
            // Because the invoked method is async, its failures are stored in the returned task
            // and rethrown here when awaited, not when Invoke runs.
            await task;
        }
        else
        {
            // Fallback if reflection fails
            _logger.LogWarning("Could not find generic PopulateDenormalizedPropertiesAsync method for type {EntityType}", entity.GetType().Name);
        }
    }
    
    /// <summary>
    /// Populates denormalized properties for an entity
    /// </summary>
    /// <typeparam name="TEntity">Type of entity</typeparam>
    /// <param name="entity">Entity instance</param>
    /// <returns>Task</returns>
    public async Task PopulateDenormalizedPropertiesAsync<TEntity>(TEntity entity) where TEntity : BaseEntity
    {
        // Uses the compile-time TEntity, so a derived instance held in a base-typed variable only
        // has the base type's attributes filled; the non-generic overload resolves the runtime
        // type instead.
        await PopulateDenormalizedFieldsAsyncGeneric(entity);
    }
    
    /// <summary>
    /// Populates denormalized fields of an entity from specified collections
    /// </summary>
    /// <typeparam name="TEntity">Type of entity to process</typeparam>
    /// <param name="entity">Entity to populate</param>
    /// <returns>Task</returns>
    public async Task PopulateDenormalizedFieldsAsyncGeneric<TEntity>(TEntity entity) where TEntity : BaseEntity
    {
        if (entity == null)
        {
            _logger.LogWarning("Cannot populate denormalized fields for null entity");
            return;
        }

        // Attributes come from typeof(TEntity), not from entity.GetType(); which one is used
        // depends on which entry point the caller chose.
        var entityType = typeof(TEntity);
        var denormalizedFields = GetDenormalizedProperties(entityType);
        
        _logger.LogInformation("Starting denormalized field population for {EntityType} with {TotalCount} denormalized properties", 
            entityType.Name, denormalizedFields.Count);
            
        // Log detailed information about what properties were found
        foreach (var (propertyInfo, attribute) in denormalizedFields)
        {
            _logger.LogInformation("Found denormalized property: {PropertyName}, AttributeType: {AttributeType}, ReferenceKey: {ReferenceKey}", 
                propertyInfo.Name, attribute.GetType().Name, attribute.ReferenceKey);
        }
        
        // The empty check follows the logging loop, so a type without marked properties still logs
        // a zero-count start message.
        if (!denormalizedFields.Any())
        {
            _logger.LogInformation("No denormalized properties found for {EntityType}", entityType.Name);
            return;
        }
                
        // Process field population
        var fieldDenormalizations = denormalizedFields.Where(p => p.attribute is DenormalizedFieldAttribute).ToList();
        // A property whose attribute is a DenormalizedFieldAttribute goes only to the field list,
        // even if that attribute type also derives from DenormalizedCollectionAttribute. An
        // attribute of neither kind is filled by neither list, but it is still checked in the
        // validation step at the end.
        var collectionDenormalizations = denormalizedFields.Where(p => p.attribute is DenormalizedCollectionAttribute && !(p.attribute is DenormalizedFieldAttribute)).ToList();

        if (fieldDenormalizations.Any())
        {
            _logger.LogInformation("Processing {FieldCount} field denormalizations for {EntityType}", fieldDenormalizations.Count, entityType.Name);
            // Every lookup is awaited in turn. Field properties are all done before any collection
            // property starts, and no two queries run on the same entity at once.
            await ProcessFieldDenormalizationsWithFallback(entity, fieldDenormalizations, entityType);
        }
        
        if (collectionDenormalizations.Any())
        {
            _logger.LogInformation("Processing {CollectionCount} collection denormalizations for {EntityType}", collectionDenormalizations.Count, entityType.Name);
            // Each collection property is wrapped in its own catch inside this call, so a failing
            // one does not stop the properties after it.
            await ProcessCollectionDenormalizationsWithFallback(entity, collectionDenormalizations, entityType);
        }
        
        // Validate that required property-based denormalized properties were populated
        // Query-based properties are considered optional and don't need validation
        await ValidatePropertyPopulation(entity, denormalizedFields);
        
        _logger.LogDebug("Completed denormalized field population for {EntityType}", entityType.Name);
    }
   
    /// <summary>
    /// Query-based attributes are all processed before property-based ones. The two lists are
    /// filtered independently, so an attribute with both flags set runs in both loops and the
    /// reference-key result overwrites the query result. An attribute with neither flag set is
    /// skipped.
    /// </summary>
    private async Task ProcessFieldDenormalizationsWithFallback<TEntity>(TEntity entity,
        List<(PropertyInfo property, DenormalizedAttribute attribute)> fieldDenormalizations,
        Type type) where TEntity : BaseEntity
    {
        // Process field-based denormalized fields (query-based)
        var queryBasedFields = fieldDenormalizations.Where(f => f.attribute.IsQueryBased).ToList();
        _logger.LogInformation("Found {QueryBasedCount} query-based fields for {EntityType}", queryBasedFields.Count, type.Name);
        
        foreach (var (property, attribute) in queryBasedFields)
        {
            _logger.LogInformation("Processing query-based field: {PropertyName}", property.Name);
            await PopulateFieldWithQueryWithFallback(entity, property, attribute, type);
        }

        // Process reference key-based field denormalized fields
        var referenceKeyBasedFields = fieldDenormalizations.Where(f => f.attribute.IsPropertyBased).ToList();
        _logger.LogInformation("Found {ReferenceKeyBasedCount} reference key-based fields for {EntityType}", referenceKeyBasedFields.Count, type.Name);
        
        foreach (var (property, attribute) in referenceKeyBasedFields)
        {
            _logger.LogInformation("Processing reference key-based field: {PropertyName}, ReferenceKey: {ReferenceKey}", property.Name, attribute.ReferenceKey);
            await PopulateFieldWithReferenceKeyWithFallback(entity, property, attribute, type);
        }
    }

    /// <summary>
    /// The same query-then-reference split as the method above, without the per-property wrappers.
    /// PopulateFieldWithQuery catches its own errors, but an exception from
    /// PopulateFieldWithReferenceKey leaves this loop and skips the remaining properties.
    /// </summary>
    private async Task ProcessFieldDenormalizations<TEntity>(TEntity entity,
        List<(PropertyInfo property, DenormalizedAttribute attribute)> fieldDenormalizations,
        Type type) where TEntity : BaseEntity
    {
        // Process field-based denormalized fields (query-based)
        var queryBasedFields = fieldDenormalizations.Where(f => f.attribute.IsQueryBased).ToList();
        _logger.LogInformation("Found {QueryBasedCount} query-based fields for {EntityType}", queryBasedFields.Count, type.Name);
        
        foreach (var (property, attribute) in queryBasedFields)
        {
            _logger.LogInformation("Processing query-based field: {PropertyName}", property.Name);
            await PopulateFieldWithQuery(entity, property, attribute, type);
        }

        // Process reference key-based field denormalized fields
        var referenceKeyBasedFields = fieldDenormalizations.Where(f => f.attribute.IsPropertyBased).ToList();
        _logger.LogInformation("Found {ReferenceKeyBasedCount} reference key-based fields for {EntityType}", referenceKeyBasedFields.Count, type.Name);
        
        foreach (var (property, attribute) in referenceKeyBasedFields)
        {
            _logger.LogInformation("Processing reference key-based field: {PropertyName}, ReferenceKey: {ReferenceKey}", property.Name, attribute.ReferenceKey);
            await PopulateFieldWithReferenceKey(entity, property, attribute, type);
        }
    }

    /// <summary>
    /// Starts from the attribute's query text, optionally narrows it with the reference key,
    /// substitutes entity parameters, and takes the first matching document. Every failure inside
    /// ends with the property set to its type default.
    /// </summary>
    private async Task PopulateFieldWithQuery<TEntity>(TEntity entity, PropertyInfo property,
        DenormalizedAttribute attribute, Type entityType) where TEntity : BaseEntity
    {
        _logger.LogDebug("Populating query-based field {FieldName} from {FromCollection} for {EntityType}", property.Name, attribute.FromCollection, entityType.Name);

        try
        {
            // Handle special reference key as run-time query extension if specified
            string queryToExecute = attribute.Query.Query;
            // A reference key on a query-based attribute adds an equality condition at run time on
            // top of the written query.
            if (!string.IsNullOrWhiteSpace(attribute.ReferenceKey))
            {
                // Parse ReferenceKey like "@id as propertyName" or "#property as alias"
                var parts = attribute.ReferenceKey.Split(new[] { " as " }, StringSplitOptions.RemoveEmptyEntries);
                // Only a key with exactly one " as " separator is used. "@CustomerId as
                // customer_id" splits into ["@CustomerId", "customer_id"]. Any other shape is
                // ignored and the written query runs unchanged.
                if (parts.Length == 2)
                {
                    var referencePath = parts[0].Trim();
                    var fieldName = parts[1].Trim();
                    
                    // Strip the leading marker character to get the current object property
                    var propertyName = referencePath.Substring(1);
                    // Substring(1) drops the first character whatever marker it is, so in this
                    // method both '@' and '#' keys read a property of the entity itself. A missing
                    // property or a null value leaves the query unchanged rather than failing.
                    var referenceProperty = entityType.GetProperty(propertyName);
                    
                    if (referenceProperty != null)
                    {
                        var referenceValue = referenceProperty.GetValue(entity);
                        if (referenceValue != null)
                        {
                            var valueForQuery = ConvertToMongoValue(referenceValue);
                            // Builds a one-key filter from the converted value. A string "c1"
                            // gives {"customer_id":"c1"}; a DbObjectId gives its id text, as
                            // references are stored, {"customer_id":"..."}.
                            var referenceQuery = $"{{\"{fieldName}\":{valueForQuery}}}";
                            
                            // Build the final query by merging the ReferenceKey with the existing query        
                            if (queryToExecute.Trim() == "{}")
                            {
                                // If query is empty, just use the reference key query
                                queryToExecute = referenceQuery;
                            }
                            else
                            {
                                // Merge queries by combining the query objects
                                // Parse existing query (now guaranteed to be non-empty)
                                var existingQueryDict = DeserializeFlexibleJson(queryToExecute);
                                
                                // Parse reference query (standard JSON, so quotes inside its value stay as they are)
                                var referenceQueryDict = JsonSerializer.Deserialize<Dictionary<string, object>>(referenceQuery)!;
                                
                                // Merge the two dictionaries (reference key takes precedence over existing query)
                                foreach (var kvp in referenceQueryDict)
                                {
                                    // The reference key wins on clashes:
                                    // {"status":"open","customer_id":"x"} merged with
                                    // {"customer_id":"c1"} becomes
                                    // {"status":"open","customer_id":"c1"}.
                                    existingQueryDict[kvp.Key] = kvp.Value;
                                }
                                
                                // Re-serialising the merged dictionary writes its JsonElement
                                // values back as their raw JSON, giving standard JSON for the
                                // substitution step.
                                queryToExecute = JsonSerializer.Serialize(existingQueryDict);
                            }
                        }
                    }
                }
            }
            
            // Apply parameter substitution to the query and execute it
            string substitutedQuery = QueryParameterSubstitutionHelper.SubstituteParametersAsJson(queryToExecute, entity);
            // Substitution runs after the merge, so placeholders in either part are resolved
            // against the entity. The deserialize-then-serialize round trip checks that the result
            // parses as an object and rewrites it in compact form before the repository sees it.
            var filterDict = JsonSerializer.Deserialize<Dictionary<string, object>>(substitutedQuery);
            
            // Debug logging to see what query is being executed
            _logger.LogInformation("Executing query-based field {FieldName}: collection={Collection}, query={Query}", 
                property.Name, attribute.FromCollection, JsonSerializer.Serialize(filterDict));
            
            // Execute the query directly as an aggregation pipeline
            var queryResults = await _repository.ExecuteQueryAsync(
                attribute.FromCollection, 
                JsonSerializer.Serialize(filterDict),
                null,
                1); // Set limit to 1 to get only the first result
            
            // A limit of 1 is requested. A null or empty result sets the type default, for example
            // null for a string, 0 for an int, or an empty List<T>, so a stale value is not kept.
            if (queryResults == null || !queryResults.Any())
            {
                _logger.LogWarning("No document found for query-based field {FieldName} in {FromCollection} with query {Query}. Setting default value.", 
                    property.Name, attribute.FromCollection, JsonSerializer.Serialize(filterDict));
                
                property.SetValue(entity, GetDefaultValue(property.PropertyType));
                return;
            }
            
            // Convert the first result to dictionary
            var firstDocument = queryResults.First();
            // The round trip through JSON turns the driver's result into a dictionary of
            // JsonElement values, which is the form ConvertValue handles first.
            var document = JsonSerializer.Deserialize<Dictionary<string, object>>(
                JsonSerializer.Serialize(firstDocument));
            
            await SetEntityPropertyValue(entity, property, attribute, document);
        }
        catch (Exception ex)
        {
            // Any failure here, from bad query text, the repository or value conversion, is logged
            // and replaced by the default. It only reaches the wrapper if setting that default
            // throws too.
            _logger.LogError(ex, "Error populating query-based field {FieldName} from {FromCollection} for entity {EntityType}", property.Name, attribute.FromCollection, entityType.Name);
            
            // Set default value in case of error
            property.SetValue(entity, GetDefaultValue(property.PropertyType));
        }
    }

    /// <summary>
    /// Builds a single-field equality filter from a value found through the reference key. This
    /// method has no catch of its own, so errors rise to PopulateFieldWithReferenceKeyWithFallback.
    /// </summary>
    private async Task PopulateFieldWithReferenceKey<TEntity>(TEntity entity, PropertyInfo property,
        DenormalizedAttribute attribute, Type entityType) where TEntity : BaseEntity
    {
        // Log the ReferenceKey that was read from the attribute
        string? referenceKey = attribute.ReferenceKey;
        _logger.LogDebug("PopulateFieldWithReferenceKey called for property {PropertyName} with ReferenceKey: {ReferenceKey}", property.Name, referenceKey);
        
        // With no key the method returns without touching the property, so its current value stays
        // in place.
        if (string.IsNullOrWhiteSpace(referenceKey))
        {
            _logger.LogWarning("ReferenceKey is null or empty for property {PropertyName}", property.Name);
            return;
        }
        
        // Parse the ReferenceKey to extract the property and potentially target field
        var (propertyName, targetFieldName, isCurrentClass) = DenormalizedAttribute.ParseReferenceKey(referenceKey);
        _logger.LogDebug("Parsed ReferenceKey: propertyName={PropertyName}, targetFieldName={TargetFieldName}, isCurrentClass={IsCurrentClass}", propertyName, targetFieldName, isCurrentClass);
        
        // Get the reference value from the current entity
        object? referenceValue = null;
        string fieldName;
        
        // When isCurrentClass is set, the key names a property of the entity. Otherwise it names a
        // property of the object already held in the target property. That object must be present
        // beforehand, for example a stub holding only an Id, and it is replaced by the value from
        // the looked-up document.
        if (isCurrentClass)
        {
            _logger.LogDebug("Processing @ syntax for property {PropertyName}", property.Name);
            // Handle @ syntax (current object property)
            var referenceProperty = GetPropertyByName(entityType, propertyName);
            if (referenceProperty == null)
            {
                _logger.LogDebug("Referenced property {PropertyName} not found in {EntityType}", propertyName, entityType.Name);
                return;
            }
            
            referenceValue = referenceProperty.GetValue(entity);
            // The "as" part, when present, overrides the field name. Otherwise the name comes from
            // DbField or from the declaring class's naming convention: CustomerId in a snake_case
            // class becomes customer_id.
            fieldName = targetFieldName ?? GetFieldNameFromProperty(referenceProperty);
        }
        else
        {
            _logger.LogDebug("Processing # syntax for property {PropertyName}", property.Name);
            // Handle # syntax (current object field -> nested object property)
            var currentPropertyValue = property.GetValue(entity);
            _logger.LogDebug("Current property {PropertyName} value: {CurrentPropertyValue}", property.Name, currentPropertyValue);
            
            // A null target in the nested form ends the method without setting anything, not even
            // a default.
            if (currentPropertyValue == null)
            {
                _logger.LogDebug("Current property {PropertyName} is null, skipping field population", property.Name);
                return;
            }
            
            var currentPropertyType = currentPropertyValue.GetType();
            _logger.LogDebug("Processing # syntax for property {PropertyName}, currentPropertyType: {CurrentPropertyType}, looking for property: {PropertyName}", 
                property.Name, currentPropertyType.Name, propertyName);
            
            var nestedProperty = GetPropertyByName(currentPropertyType, propertyName);
            if (nestedProperty == null)
            {
                _logger.LogWarning("Referenced property {PropertyName} not found in {PropertyType}", propertyName, currentPropertyType.Name);
                return;
            }
            
            referenceValue = nestedProperty.GetValue(currentPropertyValue);
            _logger.LogDebug("Found reference value: {ReferenceValue} for property {PropertyName}", referenceValue, property.Name);
            fieldName = targetFieldName ?? GetFieldNameFromProperty(nestedProperty);
            _logger.LogDebug("Using field name: {FieldName} for property {PropertyName}", fieldName, property.Name);
        }
        
        // Check for null or default value using reflection
        if (IsDefaultValue(referenceValue, referenceValue?.GetType() ?? typeof(object)))
        {
            // IsDefaultValue receives the value's runtime type, or object for null, so a null, 0,
            // an empty string or Guid.Empty all land here. The property is left as it was, unlike
            // the no-match case below, which resets it to its default.
            _logger.LogDebug("Reference value is default, skipping field population for {FieldName}", property.Name);
            return;
        }
        
        // Handle DbObjectId conversion for MongoDB queries
        var queryValue = referenceValue;
        // A DbObjectId is queried by its string form. One whose string form is blank also ends the
        // method without changing the property.
        if (referenceValue is DbObjectId dbObjectId)
        {
            // Convert DbObjectId to string for the MongoDB query
            var valueAsString = dbObjectId.ToString();
            if (string.IsNullOrWhiteSpace(valueAsString))
            {
                _logger.LogDebug("Skipping denormalized field {PropertyName} - empty ObjectId reference", property.Name);
                return; // Skip if ObjectId is empty
            }
            queryValue = valueAsString; // Use string representation for MongoDB query
        }

        // The filter is a single equality, for example {"customer_id":"c1"}, serialised with
        // System.Text.Json.
        var query = new Dictionary<string, object>
        {
            [fieldName] = queryValue
        };
        
        _logger.LogInformation("Executing database query for property {PropertyName}: collection={Collection}, field={Field}, value={Value} (type={ValueType})", 
            property.Name, attribute.FromCollection, fieldName, queryValue, queryValue?.GetType().Name ?? "null");
        
        // No sort is passed, so when several documents match, which one comes back first is left
        // to the repository.
        var queryResults = await _repository.ExecuteQueryAsync(
            attribute.FromCollection, 
            JsonSerializer.Serialize(query),
            null,
            1);
        
        var document = queryResults?.FirstOrDefault();
        
        if (document == null)
        {
            _logger.LogDebug("No document found for reference key-based field {FieldName} in {FromCollection} with field={Field}, value={Value}", 
                property.Name, attribute.FromCollection, fieldName, queryValue);
            // A reference with no matching document resets the property to its type default.
            property.SetValue(entity, GetDefaultValue(property.PropertyType));
            return;
        }
        
        var doc = JsonSerializer.Deserialize<Dictionary<string, object>>(
            JsonSerializer.Serialize(document));
            
        _logger.LogDebug("Found document for property {PropertyName}: {Document}", property.Name, JsonSerializer.Serialize(doc));
        await SetEntityPropertyValue(entity, property, attribute, doc);
    }
    
    /// <summary>
    /// Wraps the query path. If it throws, the property is set to its default; the inner try means
    /// that even a failing setter, such as a property with no set accessor, is only logged and does
    /// not throw out of population.
    /// </summary>
    private async Task PopulateFieldWithQueryWithFallback<TEntity>(TEntity entity, PropertyInfo property, 
        DenormalizedAttribute attribute, Type entityType) where TEntity : BaseEntity
    {
        try
        {
            await PopulateFieldWithQuery(entity, property, attribute, entityType);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Primary query-based population failed for field {FieldName} in {EntityType}. Attempting fallback methods.", 
                property.Name, entityType.Name);
            
            try
            {
                // Fallback: Try to set default value
                var defaultValue = GetDefaultValue(property.PropertyType);
                property.SetValue(entity, defaultValue);
                _logger.LogInformation("Set default value for field {FieldName} in {EntityType} after query failure", 
                    property.Name, entityType.Name);
            }
            catch (Exception fallbackEx)
            {
                _logger.LogError(fallbackEx, "Failed to set default value for field {FieldName} in {EntityType}", 
                    property.Name, entityType.Name);
            }
        }
    }
    
    /// <summary>
    /// The same wrapper for the reference-key path. ConfigureAwait(false) lets the continuation
    /// resume on any thread, which matters because the catch writes to the entity after the await.
    /// </summary>
    private async Task PopulateFieldWithReferenceKeyWithFallback<TEntity>(TEntity entity, PropertyInfo property, 
        DenormalizedAttribute attribute, Type entityType) where TEntity : BaseEntity
    {
        try
        {
            await PopulateFieldWithReferenceKey(entity, property, attribute, entityType)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Primary reference key-based population failed for field {FieldName} in {EntityType}. Attempting fallback methods.", 
                property.Name, entityType.Name);
            
            try
            {
                // Fallback: Try to set default value
                var defaultValue = GetDefaultValue(property.PropertyType);
                property.SetValue(entity, defaultValue);
                _logger.LogInformation("Set default value for field {FieldName} in {EntityType} after reference key failure", 
                    property.Name, entityType.Name);
            }
            catch (Exception fallbackEx)
            {
                _logger.LogError(fallbackEx, "Failed to set default value for field {FieldName} in {EntityType}", 
                    property.Name, entityType.Name);
            }
        }
    }

    /// <summary>
    /// Writes the looked-up document onto the property in one of three ways: the whole document for
    /// IsEntireDocument, one named field for other field attributes, or the field matching the
    /// property's own name for any other attribute type.
    /// </summary>
    private async Task SetEntityPropertyValue<TEntity>(TEntity entity, PropertyInfo property, 
        DenormalizedAttribute attribute, Dictionary<string, object> sourceDocument) where TEntity : BaseEntity
    {
        // Check if Source specifies a field name (could be in format: entity.field or @propertyName.field)
        if (attribute is DenormalizedFieldAttribute fieldAttribute)
        {
            // The whole document is mapped through the BSON-based deserializer rather than
            // System.Text.Json, so DbField mappings apply. If that mapping fails it returns null,
            // and null is written to the property.
            if (fieldAttribute.IsEntireDocument)
            {
                // For entire document scenarios, use BSON serialization
                var convertedEntityFromBson = DeserializeDocumentUsingBson(sourceDocument, property.PropertyType);
                property.SetValue(entity, convertedEntityFromBson);
                
                // If the populated value is a BaseEntity, recursively populate its denormalized properties
                if (convertedEntityFromBson is BaseEntity populatedEntityFromBson)
                {
                    try
                    {
                        // Nested entities go through the non-generic entry point, so their runtime
                        // type's attributes are used. A failure in nested population is only
                        // logged; the outer value stays set.
                        await PopulateDenormalizedPropertiesAsync(populatedEntityFromBson);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error populating nested denormalized fields for {NestedType} in property {PropertyName}", 
                            populatedEntityFromBson.GetType().Name, property.Name);
                    }
                }
                
                _logger.LogDebug("Populated field {FieldName} with entire document from {FromCollection}", property.Name, attribute.FromCollection);
            }
            else
            {
                // Use the existing GetFromField method to properly initialize default fields
                string fieldInDbDoc = fieldAttribute.GetFromField(property);
                
                // GetFromField decides the document key from the attribute and the property. A
                // missing key resets the property to its default; a present key is converted to
                // the property type, and a failed conversion also yields the default.
                if (sourceDocument.TryGetValue(fieldInDbDoc, out object value))
                {
                    _logger.LogInformation("SetEntityPropertyValue: Found field '{FieldName}' with value '{Value}' (type: {ValueType})", 
                        fieldInDbDoc, value, value?.GetType().Name);
                    var convertedValue = ConvertValue(value, property.PropertyType);
                    property.SetValue(entity, convertedValue);
                    
                    // If the populated value is a BaseEntity, recursively populate its denormalized properties
                    if (convertedValue is BaseEntity populatedEntity)
                    {
                        try
                        {
                            await PopulateDenormalizedPropertiesAsync(populatedEntity);
                        }
                        catch (Exception ex)
                        {
                            _logger.LogWarning(ex, "Error populating nested denormalized fields for {NestedType} in property {PropertyName}", 
                                populatedEntity.GetType().Name, property.Name);
                        }
                    }
                    
                    _logger.LogDebug("Populated field {FieldName} with value {Value} from field {FieldName} in {FromCollection}", 
                        property.Name, convertedValue, fieldInDbDoc, attribute.FromCollection);
                }
                else
                {
                    _logger.LogWarning("Field {FieldName} not found in document from {FromCollection} for field {PropertyName}", 
                        fieldInDbDoc, attribute.FromCollection, property.Name);
                    property.SetValue(entity, GetDefaultValue(property.PropertyType));
                }
            }
        }
        else
        {
            // Default behavior: use the same property name in the source document
            if (sourceDocument.TryGetValue(property.Name, out object value))
            {
                // Here the C# property name is looked up exactly as written, with no naming
                // convention or DbField mapping, so a property named CustomerName needs a
                // CustomerName key in the document. Values set on this path are not populated
                // recursively.
                var convertedValue = ConvertValue(value, property.PropertyType);
                property.SetValue(entity, convertedValue);
                _logger.LogDebug("Populated field {FieldName} with value {Value} from {FromCollection}", property.Name, convertedValue, attribute.FromCollection);
            }
            else
            {
                _logger.LogWarning("Field {FieldName} not found in document from {FromCollection} for field {PropertyName}", property.Name, attribute.FromCollection, property.Name);
                property.SetValue(entity, GetDefaultValue(property.PropertyType));
            }
        }
    }
    
    /// <summary>
    /// Each collection property gets its own try, so one failure does not stop the rest. On failure
    /// the default is written, which for a List&lt;T&gt; property is a new empty list.
    /// </summary>
    private async Task ProcessCollectionDenormalizationsWithFallback<TEntity>(TEntity entity, 
        List<(PropertyInfo property, DenormalizedAttribute attribute)> collectionDenormalizations, 
        Type type) where TEntity : BaseEntity
    {
        _logger.LogDebug("Processing {CollectionCount} collection denormalization fields for {EntityType}", collectionDenormalizations.Count, type.Name);
        
        foreach (var (property, attribute) in collectionDenormalizations)
        {
            try
            {
                await PopulateCollectionField(entity, property, attribute, type);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Primary collection population failed for field {FieldName} in {EntityType}. Attempting fallback methods.", 
                    property.Name, type.Name);
                
                try
                {
                    // Fallback: Try to set empty collection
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
    /// The same loop without the default step: a failed property is logged and keeps whatever value
    /// it had.
    /// </summary>
    private async Task ProcessCollectionDenormalizations<TEntity>(TEntity entity, 
        List<(PropertyInfo property, DenormalizedAttribute attribute)> collectionDenormalizations, 
        Type type) where TEntity : BaseEntity
    {
        _logger.LogDebug("Processing {CollectionCount} collection denormalization fields for {EntityType}", collectionDenormalizations.Count, type.Name);
        
        foreach (var (property, attribute) in collectionDenormalizations)
        {
            try
            {
                await PopulateCollectionField(entity, property, attribute, type);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error populating collection denormalized field {FieldName} for entity {EntityType}", property.Name, type.Name);
            }
        }
    }

    /// <summary>
    /// Chooses query-based filtering over the reference key when both flags are set. A property
    /// with neither flag only logs a warning and keeps its value.
    /// </summary>
    private async Task PopulateCollectionField<TEntity>(TEntity entity, PropertyInfo property, 
        DenormalizedAttribute attribute, Type entityType) where TEntity : BaseEntity
    {
        var referenceInfo = string.IsNullOrEmpty(attribute.CollectionReference) ? "" : " (reference: " + attribute.CollectionReference + ")";
        _logger.LogDebug("Populating collection field {FieldName} from {CollectionName}{ReferenceInfo} for {EntityType}", property.Name, attribute.FromCollection, referenceInfo, entityType.Name);
        
        // Check if this collection denormalization uses query-based filtering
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
            _logger.LogWarning("Collection field {FieldName} has no valid denormalization method configured", property.Name);
        }
    }
    
    /// <summary>
    /// Runs the attribute's query with parameter substitution but, unlike the single-field path,
    /// never merges a reference key. The sort text is substituted as JSON, and a Limit of 0 or
    /// below is passed on as -1.
    /// </summary>
    private async Task PopulateCollectionWithQuery<TEntity>(TEntity entity, PropertyInfo property, 
        DenormalizedAttribute attribute, Type entityType) where TEntity : BaseEntity
    {
        try
        {
            // Apply parameter substitution to the query
            string queryWithSubstitution = QueryParameterSubstitutionHelper.SubstituteParametersAsJson(attribute.Query.Query, entity);
            
            // Get the query directly as an aggregation pipeline
            var filter = JsonSerializer.Deserialize<Dictionary<string, object>>(queryWithSubstitution);
            
            // Apply parameter substitution to Sort if specified
            string? sortSpec = null;
            if (!string.IsNullOrWhiteSpace(attribute.Sort))
            {
                sortSpec = QueryParameterSubstitutionHelper.SubstituteParametersAsJson(attribute.Sort, entity);
            }
            
            // Execute the query as an aggregation pipeline with sorting and limit
            var documents = await _repository.ExecuteQueryAsync(
                attribute.FromCollection, 
                JsonSerializer.Serialize(filter),
                sortSpec,
                attribute.Limit > 0 ? attribute.Limit : -1);
            
            // Count() and Any() enumerate the result. If the repository returned null, the
            // NullReferenceException is caught below and the property gets an empty collection.
            _logger.LogDebug("Found {Count} documents in {CollectionName} for collection field {FieldName} using query", documents.Count(), attribute.FromCollection, property.Name);
            
            if (!documents.Any())
            {
                SetEmptyCollection(entity, property);
                return;
            }
            
            // Convert documents to proper entities
            var convertedDocuments = documents.Select(doc => 
                JsonSerializer.Deserialize<Dictionary<string, object>>(JsonSerializer.Serialize(doc))
                ).ToList();
            
            await ConvertAndSetCollection(entity, property, convertedDocuments);
        }
        catch (Exception ex)
        {
            // Any error here leaves an empty collection through SetEmptyCollection. That only
            // writes list-like or BaseEntityCollection properties; other property types keep their
            // old value.
            _logger.LogError(ex, "Error executing query-based collection denormalization for field {FieldName}", property.Name);
            SetEmptyCollection(entity, property);
        }
    }
    
    /// <summary>
    /// Mirrors the single-field reference-key lookup but returns every match, sorted and limited by
    /// the attribute. Property lookups here call GetProperty directly instead of going through the
    /// cache.
    /// </summary>
    private async Task PopulateCollectionWithReferenceKey<TEntity>(TEntity entity, PropertyInfo property, 
        DenormalizedAttribute attribute, Type entityType) where TEntity : BaseEntity
    {
        var referenceKey = attribute.ReferenceKey;
        
        // Parse the ReferenceKey to extract the property and potentially target field
        var (propertyName, targetFieldName, isCurrentClass) = DenormalizedAttribute.ParseReferenceKey(referenceKey);
        
        // Get the reference value from the current entity
        object? referenceValue = null;
        string fieldName;
        
        if (isCurrentClass)
        {
            // Handle @ syntax (current object property)
            var referenceProperty = entityType.GetProperty(propertyName);
            if (referenceProperty == null)
            {
                _logger.LogWarning("Referenced property {PropertyName} not found in {EntityType}", propertyName, entityType.Name);
                return;
            }
            
            referenceValue = referenceProperty.GetValue(entity);
            fieldName = targetFieldName ?? GetFieldNameFromProperty(referenceProperty);
        }
        else
        {
            // Handle # syntax (current object field -> nested object property)
            var currentPropertyValue = property.GetValue(entity);
            // In the nested form the property itself must already hold an object; the key is read
            // from that object's runtime type, which for a list is the list type's own properties.
            if (currentPropertyValue == null)
            {
                _logger.LogDebug("Current property {PropertyName} is null, skipping collection population", property.Name);
                return;
            }
            
            var currentPropertyType = currentPropertyValue.GetType();
            var nestedProperty = currentPropertyType.GetProperty(propertyName);
            if (nestedProperty == null)
            {
                _logger.LogWarning("Referenced property {PropertyName} not found in {PropertyType}", propertyName, currentPropertyType.Name);
                return;
            }
            
            referenceValue = nestedProperty.GetValue(currentPropertyValue);
            fieldName = targetFieldName ?? GetFieldNameFromProperty(nestedProperty);
        }
        
        // Check for null or default value using reflection
        if (IsDefaultValue(referenceValue, referenceValue?.GetType() ?? typeof(object)))
        {
            _logger.LogDebug("Reference value is default, skipping collection population for {FieldName}", property.Name);
            return;
        }
        
        // Handle DbObjectId conversion for MongoDB queries
        var queryValue = referenceValue;
        if (referenceValue is DbObjectId dbObjectId)
        {
            // Convert DbObjectId to string for the MongoDB query
            var valueAsString = dbObjectId.ToString();
            if (string.IsNullOrWhiteSpace(valueAsString))
            {
                _logger.LogDebug("Skipping denormalized field {PropertyName} - empty ObjectId reference", property.Name);
                return; // Skip if ObjectId is empty
            }
            queryValue = valueAsString; // Use string representation for MongoDB query
        }
        
        var query = new Dictionary<string, object>
        {
            [fieldName] = queryValue
        };
        
        Dictionary<string, object>? sortSpec = null;
        
        // Apply ordering if specified
        if (!string.IsNullOrWhiteSpace(attribute.Sort))
        {
            try
            {
                // Apply parameter substitution to Sort and deserialize as JSON
                string sortWithSubstitution = QueryParameterSubstitutionHelper.SubstituteParameters(attribute.Sort, entity);
                sortSpec = JsonSerializer.Deserialize<Dictionary<string, object>>(sortWithSubstitution);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Invalid sort specification: {OrderBy}. Skipping sorting.", attribute.Sort);
            }
        }
        
        var queryJson = JsonSerializer.Serialize(query);
        var sortSpecJson = sortSpec != null ? JsonSerializer.Serialize(sortSpec) : null;
        
        var documents = await _repository.ExecuteQueryAsync(
            attribute.FromCollection, 
            queryJson,
            sortSpecJson,
            attribute.Limit > 0 ? attribute.Limit : -1);
            
        // Count is read as a property here, so the repository's result is a materialised
        // collection rather than a lazy sequence.
        _logger.LogDebug("Found {Count} documents in {CollectionName} for collection field {FieldName} using reference key {ReferenceKey}", documents.Count, attribute.FromCollection, property.Name, referenceKey);
            
        if (!documents.Any())
        {
            // No matches gives an empty collection rather than keeping previous items.
            SetEmptyCollection(entity, property);
            return;
        }
        
        // Convert documents to proper entities
        var convertedDocuments = documents.Select(doc => 
            JsonSerializer.Deserialize<Dictionary<string, object>>(JsonSerializer.Serialize(doc))
            ).ToList();
            
        await ConvertAndSetCollection(entity, property, convertedDocuments);
    }
    
    /// <summary>
    /// A DbField name wins. Otherwise the property name is converted with the declaring class's
    /// convention: OwnerId under SnakeCase becomes owner_id. GetNamingConventionFromClass throws
    /// InvalidOperationException when neither that class nor any base class carries
    /// DbCollectionAttribute, so such references need a DbField name.
    /// </summary>
    private string GetFieldNameFromProperty(PropertyInfo property)
    {
        // Check for DbFieldAttribute first
        var fieldAttribute = property.GetCustomAttribute<DbFieldAttribute>();
        if (fieldAttribute != null && !string.IsNullOrWhiteSpace(fieldAttribute.FieldName))
        {
            return fieldAttribute.FieldName;
        }
        
        // Fallback to naming convention check
        var namingConvention = GetNamingConventionFromClass(property.DeclaringType);
        return ConvertToNamingConvention(property.Name, namingConvention);
    }
    
    /// <summary>
    /// List&lt;T&gt;, IList&lt;T&gt;, ICollection&lt;T&gt; and IEnumerable&lt;T&gt; all receive a
    /// new List&lt;T&gt;, which every one of them can hold. Non-generic types and other generic
    /// types are left unchanged.
    /// </summary>
    private void SetEmptyCollection<TEntity>(TEntity entity, PropertyInfo property) where TEntity : BaseEntity
    {
        var propertyType = property.PropertyType;
        
        if (propertyType.IsGenericType)
        {
            var genericTypeDef = propertyType.GetGenericTypeDefinition();
            var elementType = propertyType.GetGenericArguments()[0];
            
            // Handle List<T>, IList<T>, ICollection<T>, IEnumerable<T>
            if (genericTypeDef == typeof(List<>) || genericTypeDef == typeof(IList<>) ||
                genericTypeDef == typeof(ICollection<>) || genericTypeDef == typeof(IEnumerable<>))
            {
                var emptyList = Activator.CreateInstance(typeof(List<>).MakeGenericType(elementType));
                property.SetValue(entity, emptyList);
                _logger.LogDebug("Set empty List<{ElementType}> for field {FieldName}", elementType.Name, property.Name);
                return;
            }
            
            // Handle BaseEntityCollection<T> or similar custom collection types
            if (typeof(BaseEntityCollection<>).IsAssignableFrom(genericTypeDef))
            {
                var emptyCollection = Activator.CreateInstance(propertyType);
                property.SetValue(entity, emptyCollection);
                _logger.LogDebug("Set empty BaseEntityCollection<{ElementType}> for field {FieldName}", elementType.Name, property.Name);
                return;
            }
        }
    }
    
    /// <summary>
    /// The element type is the property's first generic argument and must derive from BaseEntity.
    /// Each document is turned into an element, the elements are populated recursively, and then
    /// they are placed in a container that matches the property type.
    /// </summary>
    private async Task ConvertAndSetCollection<TEntity>(TEntity entity, PropertyInfo property, 
        List<Dictionary<string, object>> documents) where TEntity : BaseEntity
    {
        var propertyType = property.PropertyType;
        
        // Determine the collection type and element type
        if (!propertyType.IsGenericType)
        {
            _logger.LogWarning("Collection property {PropertyName} is not a generic collection type", property.Name);
            return;
        }
        
        var elementType = propertyType.GetGenericArguments()[0];
        
        // Ensure element type is a BaseEntity
        if (!typeof(BaseEntity).IsAssignableFrom(elementType))
        {
            _logger.LogWarning("Collection element type {ElementType} does not inherit from BaseEntity", elementType.Name);
            return;
        }
        
        // Convert documents to typed entities
        var convertedEntities = new List<object>();
        foreach (var document in documents)
        {
            try
            {
                // Reads the document through the stored-record mapping, so DbField names and the
                // class's naming convention apply. If that fails it moves to the attribute-based
                // mapping below.
                var entityObj = DeserializeDocumentUsingBson(document, elementType)
                                ?? throw new JsonException($"Could not read a {elementType.Name} document");
                convertedEntities.Add(entityObj);
            }
            catch (JsonException jex)
            {
                _logger.LogWarning(jex, "JSON deserialization failed for {ElementType}. Attempting attribute-based fallback mapping.", elementType.Name);
                // Attribute-based fallback: map known scalar properties (strings, numbers, bools, etc.)
                try
                {
                    // The fallback builds the element through its parameterless constructor and
                    // copies each writable public property, except Id, from the document key named
                    // by DbField or by the class's naming convention. Failed conversions give
                    // defaults, and failed setters are logged one at a time. If the class has no
                    // DbCollectionAttribute, the convention lookup throws and the document is
                    // dropped.
                    var fallbackEntity = Activator.CreateInstance(elementType);
                    if (fallbackEntity != null)
                    {
                        var properties = elementType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                            .Where(p => p.CanWrite);
                        var namingConvention = GetNamingConventionFromClass(elementType);
                        foreach (var prop in properties)
                        {
                            // Skip Id unless explicitly mapped
                            if (prop.Name == nameof(BaseEntity.Id)) continue;
                            // Determine source field name: [DbField] or convention
                            string? fieldName = null;
                            var dbFieldAttr = prop.GetCustomAttribute<DbFieldAttribute>();
                            if (dbFieldAttr != null && !string.IsNullOrWhiteSpace(dbFieldAttr.FieldName))
                            {
                                fieldName = dbFieldAttr.FieldName;
                            }
                            else
                            {
                                fieldName = ConvertToNamingConvention(prop.Name, namingConvention);
                            }
                            if (document.TryGetValue(fieldName, out var rawValue))
                            {
                                var converted = ConvertValue(rawValue, prop.PropertyType);
                                try
                                {
                                    prop.SetValue(fallbackEntity, converted);
                                }
                                catch (Exception setEx)
                                {
                                    _logger.LogDebug(setEx, "Failed to set property {PropertyName} during fallback mapping for {ElementType}", prop.Name, elementType.Name);
                                }
                            }
                        }
                        convertedEntities.Add(fallbackEntity);
                    }
                    continue;
                }
                catch (Exception fbEx)
                {
                    _logger.LogWarning(fbEx, "Fallback mapping failed for {ElementType}", elementType.Name);
                    continue;
                }
            }
            catch (Exception ex)
            {
                // Errors other than JsonException drop the document and processing continues with
                // the next one.
                _logger.LogWarning(ex, "Error deserializing document to {ElementType}", elementType.Name);
                continue;
            }
        }
        
        // Post-process denormalized fields for each entity in the collection
        foreach (var convertedEntity in convertedEntities)
        {
            // Each item is populated before it is put in the container, so the container receives
            // fully filled elements.
            if (convertedEntity is BaseEntity baseEntity)
            {
                try
                {
                    await PopulateDenormalizedPropertiesAsync(baseEntity);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error populating denormalized fields for collection item of type {ElementType}", elementType.Name);
                }
            }
        }
        
        // If every document was dropped, the property gets an empty collection rather than keeping
        // an old value.
        if (!convertedEntities.Any())
        {
            SetEmptyCollection(entity, property);
            return;
        }
        
        // Create the appropriate collection type and populate it
        var genericTypeDefinition = propertyType.GetGenericTypeDefinition();
        
        // Interface-typed properties receive a concrete List<T>; Add is invoked through reflection
        // because the element type is known only at run time.
        if (genericTypeDefinition == typeof(List<>) || genericTypeDefinition == typeof(IList<>) ||
            genericTypeDefinition == typeof(ICollection<>) || genericTypeDefinition == typeof(IEnumerable<>))
        {
            // Create List<T>
            var listType = typeof(List<>).MakeGenericType(elementType);
            var list = Activator.CreateInstance(listType);
            var addMethod = listType.GetMethod("Add");
            
            foreach (var convertedEntity in convertedEntities)
            {
                addMethod?.Invoke(list, new[] { convertedEntity });
            }
            
            property.SetValue(entity, list);
            _logger.LogDebug("Populated List<{ElementType}> field {FieldName} with {Count} items", elementType.Name, property.Name, convertedEntities.Count);
        }
        else if (typeof(BaseEntityCollection<>).MakeGenericType(elementType).IsAssignableFrom(propertyType))
        {
            // Handle custom collection types (e.g., BaseEntityCollection<T>)
            var collection = Activator.CreateInstance(propertyType);
            // Add is preferred and AddRange is used only when no Add exists; AddRange receives the
            // whole List<object> in one call.
            var addMethod = propertyType.GetMethod("Add") ?? propertyType.GetMethod("AddRange");
            
            if (addMethod != null)
            {
                if (addMethod.Name == "AddRange")
                {
                    // Use AddRange if available
                    addMethod.Invoke(collection, new object[] { convertedEntities });
                }
                else
                {
                    // Use Add for individual items
                    foreach (var convertedEntity in convertedEntities)
                    {
                        addMethod.Invoke(collection, new[] { convertedEntity });
                    }
                }
            }
            
            property.SetValue(entity, collection);
            _logger.LogDebug("Populated BaseEntityCollection<{ElementType}> field {FieldName} with {Count} items", elementType.Name, property.Name, convertedEntities.Count);
        }
        else
        {
            // Any other generic type leaves the property unchanged after the items were built and
            // populated.
            _logger.LogWarning("Unsupported collection type {PropertyType} for field {PropertyName}", propertyType.Name, property.Name);
        }
    }
    
    /// <summary>
    /// Refreshes denormalized fields for a specific entity by ID
    /// </summary>
    /// <typeparam name="TEntity">Type of entity</typeparam>
    /// <param name="entityId">ID of the entity to refresh</param>
    /// <returns>Task with refreshed entity</returns>
    public async Task<TEntity?> RefreshEntityAsync<TEntity>(string entityId) where TEntity : BaseEntity
    {
        // Loads by ID, repopulates using the compile-time TEntity, and saves. The entity is
        // returned even when the save reports false, so callers see fresh values that may not be
        // stored. Any exception returns null, the same as a missing ID; only the log tells them
        // apart.
        try
        {
            var entity = await _repository.GetEntityByIdAsync<TEntity>(entityId);
            if (entity == null)
            {
                _logger.LogWarning("Entity {EntityType} with ID {EntityId} not found for refresh", typeof(TEntity).Name, entityId);
                return null;
            }
            
            await PopulateDenormalizedFieldsAsyncGeneric(entity);
            
            // Save the updated entity back to the database
            var updateResult = await _repository.UpdateEntityAsync(entity);
            // UpdateEntityAsync reports success as a bool instead of throwing, so a failed save
            // only produces a warning here.
            if (updateResult)
            {
                _logger.LogDebug("Refreshed denormalized fields for entity {EntityType} with ID {EntityId}", typeof(TEntity).Name, entityId);
            }
            else
            {
                _logger.LogWarning("Failed to update entity {EntityType} with ID {EntityId} after refreshing denormalized fields", typeof(TEntity).Name, entityId);
            }
            
            return entity;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error refreshing entity {EntityType} with ID {EntityId}", typeof(TEntity).Name, entityId);
            return null;
        }
    }
    
    /// <summary>
    /// Batch refresh denormalized fields for multiple entities
    /// </summary>
    /// <typeparam name="TEntity">Type of entities</typeparam>
    /// <param name="entityIds">IDs of entities to refresh</param>
    /// <returns>Task with list of refreshed entities</returns>
    public async Task<List<TEntity>> RefreshEntitiesAsync<TEntity>(IEnumerable<string> entityIds) where TEntity : BaseEntity
    {
        // Entities are refreshed one at a time, and IDs that are missing or fail are left out of
        // the result. entityIds is enumerated twice: once by the loop and once for the logged
        // total.
        List<TEntity> refreshedEntities = new List<TEntity>();
        
        foreach (var entityId in entityIds)
        {
            var entity = await RefreshEntityAsync<TEntity>(entityId);
            if (entity != null)
            {
                refreshedEntities.Add(entity);
            }
        }
        
        _logger.LogInformation("Refreshed {RefreshedCount} out of {TotalCount} entities of type {EntityType}", refreshedEntities.Count, entityIds.Count(), typeof(TEntity).Name);
        return refreshedEntities;
    }
    
    /// <summary>
    /// Gets list of properties with the denormalized attribute using efficient caching
    /// </summary>
    /// <param name="type">Entity type</param>
    private static readonly ConcurrentDictionary<Type, List<(PropertyInfo property, DenormalizedAttribute attribute)>> 
        _denormPropsCache = new();

    /// <summary>
    /// Cached per type, including empty results, so each type is scanned once. Public instance
    /// properties include inherited ones. Each call returns the shared cached list, which callers
    /// only read through Where and ToList. The debug log per attribute is written only on the first
    /// scan of a type.
    /// </summary>
    private List<(PropertyInfo property, DenormalizedAttribute attribute)> GetDenormalizedProperties(Type type)
    {
        if (_denormPropsCache.TryGetValue(type, out var list))
            return list;

        var allProps = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var result = new List<(PropertyInfo, DenormalizedAttribute)>();

        foreach (var p in allProps)
        {
            var attr = p.GetCustomAttribute<DenormalizedAttribute>();
            if (attr != null)
            {
                _logger.LogDebug(
                    "Processing {AttributeType} for {PropertyName}: FromCollection='{FromCollection}', ReferenceKey='{ReferenceKey}', Query='{Query}', IsQueryBased={IsQueryBased}",
                    attr.GetType().Name,
                    p.Name,
                    attr.FromCollection,
                    attr.ReferenceKey,
                    attr.Query,
                    attr.IsQueryBased);

                result.Add((p, attr));
            }
        }

        _denormPropsCache[type] = result;
        return result;
    }
    
    /// <summary>
    /// Checks if a value is the default value for its declared type using reflection
    /// </summary>
    /// <param name="value">Value to check</param>
    /// <param name="type">The declared type</param>
    /// <returns>True if value is default for the type</returns>
    private static bool IsDefaultValue(object? value, Type type)
    {
        // Null counts as default for reference types and Nullable<T>, but not for a plain value
        // type. Callers that pass referenceValue?.GetType() ?? typeof(object) therefore treat null
        // as default.
        if (value == null)
            return !type.IsValueType || Nullable.GetUnderlyingType(type) != null;
            
        // Numeric, bool, char, string, Guid and time types are compared to their zero value.
        // Because callers pass the runtime type, a boxed int? arrives as int. Any other type is
        // compared with Equals against Activator.CreateInstance(type), which is zero for a value
        // type or a freshly constructed object for a class.
        return type switch
        {
            _ when type == typeof(long) => (long)value == 0,
            _ when type == typeof(int) => (int)value == 0,
            _ when type == typeof(short) => (short)value == 0,
            _ when type == typeof(byte) => (byte)value == 0,
            _ when type == typeof(ulong) => (ulong)value == 0,
            _ when type == typeof(uint) => (uint)value == 0,
            _ when type == typeof(ushort) => (ushort)value == 0,
            _ when type == typeof(sbyte) => (sbyte)value == 0,
            _ when type == typeof(float) => (float)value == 0,
            _ when type == typeof(double) => (double)value == 0,
            _ when type == typeof(decimal) => (decimal)value == 0,
            _ when type == typeof(bool) => !(bool)value,
            _ when type == typeof(char) => (char)value == '\0',
            _ when type == typeof(string) => string.IsNullOrEmpty((string)value),
            _ when type == typeof(Guid) => (Guid)value == Guid.Empty,
            _ when type == typeof(DateTime) => (DateTime)value == default(DateTime),
            _ when type == typeof(DateTimeOffset) => (DateTimeOffset)value == default(DateTimeOffset),
            _ when type == typeof(TimeSpan) => (TimeSpan)value == default(TimeSpan),
            _ when Nullable.GetUnderlyingType(type) != null => IsDefaultValue(value, Nullable.GetUnderlyingType(type)!),
            _ => value.Equals(Activator.CreateInstance(type))
        };
    }
    
    /// <summary>
    /// Converts a value to the target type
    /// </summary>
    /// <param name="value">Value to convert</param>
    /// <param name="targetType">Target type</param>
    /// <returns>Converted value</returns>
    private object? ConvertValue(object value, Type targetType)
    {
        // JsonElement input is read with typed getters that throw on a mismatched kind. A string
        // element "42" read as int throws, the outer catch turns that into the default 0, and the
        // error is logged.
        if (value == null)
            return null;
            
        try
        {
            // Handle nullable types
            var underlyingType = Nullable.GetUnderlyingType(targetType) ?? targetType;
            
            // Handle JsonElement conversion first (most important for MongoDB results)
            if (value is JsonElement jsonElement)
            {
                // A JSON null gives the target's default, so an int property gets 0 and an int?
                // gets null.
                if (jsonElement.ValueKind == JsonValueKind.Null)
                    return GetDefaultValue(targetType);
                    
                // Convert JsonElement to the target type directly
                if (underlyingType == typeof(string))
                    return jsonElement.GetString();
                if (underlyingType == typeof(int))
                    return jsonElement.GetInt32();
                if (underlyingType == typeof(long))
                    return jsonElement.GetInt64();
                if (underlyingType == typeof(decimal))
                    return jsonElement.GetDecimal();
                if (underlyingType == typeof(bool))
                    return jsonElement.GetBoolean();
                if (underlyingType == typeof(DateTime))
                    return jsonElement.GetDateTime();
                if (underlyingType == typeof(Guid))
                    return jsonElement.GetGuid();
                // A DbObjectId is rebuilt from a string element. A blank string yields the default
                // with a warning.
                if (underlyingType == typeof(DbObjectId))
                {
                    var objectIdStr = jsonElement.GetString();
                    if (!string.IsNullOrWhiteSpace(objectIdStr))
                        return new DbObjectId(objectIdStr);
                    else
                    {
                        _logger.LogWarning("Cannot convert null/empty string to DbObjectId");
                        return GetDefaultValue(targetType);
                    }
                }
                
                // Handle enum types from JsonElement
                if (underlyingType.IsEnum)
                {
                    try
                    {
                        // Try to get value as int first (common for enums)
                        if (jsonElement.ValueKind == JsonValueKind.Number)
                        {
                            // Numbers map by value: 2 becomes the member whose value is 2. A value
                            // outside the int range makes Convert.ToInt32 throw OverflowException,
                            // and the catch below returns the default.
                            if (jsonElement.TryGetInt32(out int enumIntValue))
                                return Enum.ToObject(underlyingType, enumIntValue);
                            if (jsonElement.TryGetInt64(out long enumLongValue))
                                return Enum.ToObject(underlyingType, Convert.ToInt32(enumLongValue));
                        }

                        // Try string conversion (both name and numeric string forms)
                        if (jsonElement.ValueKind == JsonValueKind.String)
                        {
                            // Names match case-insensitively, so "active" finds Active.
                            // Enum.TryParse also accepts numeric strings such as "3".
                            var enumStr = jsonElement.GetString();
                            if (!string.IsNullOrWhiteSpace(enumStr))
                            {
                                // Case-insensitive name match
                                if (Enum.TryParse(underlyingType, enumStr, ignoreCase: true, out var nameParsed))
                                    return nameParsed;
                                // Numeric string fallback
                                if (int.TryParse(enumStr, out int numericFromString))
                                    return Enum.ToObject(underlyingType, numericFromString);
                            }
                        }

                        // Fallback to generic string parse for other token types
                        var enumStrGeneric = jsonElement.ToString();
                        // Other token kinds are tried through their text, for example true as
                        // "True", before falling back to the default.
                        if (!string.IsNullOrWhiteSpace(enumStrGeneric))
                        {
                            if (Enum.TryParse(underlyingType, enumStrGeneric, ignoreCase: true, out var parsed))
                                return parsed;
                            if (int.TryParse(enumStrGeneric, out int numericParse))
                                return Enum.ToObject(underlyingType, numericParse);
                        }
                        
                        return GetDefaultValue(targetType);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Error parsing enum value {Value} to type {EnumType}", value, underlyingType.Name);
                        return GetDefaultValue(targetType);
                    }
                }
                
                // For complex objects, use JSON deserialization
                return JsonSerializer.Deserialize(JsonSerializer.Serialize(value), underlyingType);
            }
            
            // Handle non-JsonElement values
            if (underlyingType.IsAssignableFrom(value.GetType()))
                return value;
            
            // Handle string conversion
            if (underlyingType == typeof(string))
                return value.ToString();
            
            // Handle numeric conversions
            if (underlyingType == typeof(long) && value is int intValue)
                return (long)intValue;
            // The long-to-int cast runs unchecked, so values outside the int range wrap:
            // 4294967297 becomes 1.
            if (underlyingType == typeof(int) && value is long longValue)
                return (int)longValue;
            
            // Handle enum conversions from various sources
            if (underlyingType.IsEnum)
            {
                // Non-JSON enum input is tried by name first, then by Convert.ToInt32; input that
                // fits neither throws into the catch below, which returns the default.
                try
                {
                    // First try direct parse by name
                    if (Enum.TryParse(underlyingType, value.ToString(), ignoreCase: true, out var parsed))
                        return parsed;

                    // Then try numeric conversion
                    var enumNumericValue = Convert.ToInt32(value);
                    return Enum.ToObject(underlyingType, enumNumericValue);
                }
                catch (Exception ex)
                {
                    _logger.LogWarning(ex, "Error parsing enum value {Value} to type {EnumType}", value, underlyingType.Name);
                    return GetDefaultValue(targetType);
                }
            }
            
            // For other types, try Convert.ChangeType
            return Convert.ChangeType(value, underlyingType);
        }
        catch (Exception ex)
        {
            // Every conversion failure becomes the target's default, so the caller never sees an
            // exception from here.
            _logger.LogWarning(ex, "Error converting value {Value} to type {TargetType}", value, targetType.Name);
            return GetDefaultValue(targetType);
        }
    }
    
    /// <summary>
    /// Gets default value for a type
    /// </summary>
    /// <param name="type">Type to get default for</param>
    /// <returns>Default value</returns>
    private object? GetDefaultValue(Type type)
    {
        // Nullable<T> gives null and other value types give their zero. List-like generic types go
        // through Activator.CreateInstance and arrays get length zero, so a lookup with no match
        // usually leaves an empty collection instead of null. Any creation error is logged and
        // gives null.
        try
        {
            // Handle nullable types
            if (Nullable.GetUnderlyingType(type) != null)
                return null;
            
            // Handle value types
            if (type.IsValueType)
                return Activator.CreateInstance(type);
            
            // Handle generic collection types
            if (type.IsGenericType)
            {
                var genericTypeDef = type.GetGenericTypeDefinition();
                
                // Handle List<T>, IList<T>, ICollection<T>
                if (genericTypeDef == typeof(List<>) || genericTypeDef == typeof(IList<>) || 
                    genericTypeDef == typeof(ICollection<>))
                {
                    // Create empty list using reflection
                    return Activator.CreateInstance(type);
                }
                
                // Handle custom collection types like BaseEntityCollection<T>
                if (typeof(BaseEntityCollection<>).IsAssignableFrom(genericTypeDef))
                {
                    // Create empty collection using reflection
                    return Activator.CreateInstance(type);
                }
            }
            
            // Handle array types
            if (type.IsArray)
            {
                var elementType = type.GetElementType()!;
                return Array.CreateInstance(elementType, 0);
            }
            
            // For reference types, return null
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Error creating default value for type {TypeName}", type.Name);
            return null;
        }
    }
    
    /// <summary>
    /// Get entity by ID
    /// </summary>
    /// <typeparam name="TEntity">Entity type</typeparam>
    /// <param name="id">Entity ID</param>
    /// <returns>Entity instance</returns>
    public Task<TEntity?> GetEntityByIdAsync<TEntity>(string id) where TEntity : BaseEntity
    {
        return _repository.GetEntityByIdAsync<TEntity>(id);
    }
    
    /// <summary>
    /// Converts a value to its MongoDB JSON equivalent
    /// </summary>
    /// <param name="value">Value to convert</param>
    /// <returns>MongoDB JSON representation of the value</returns>
    private static string ConvertToMongoValue(object? value)
    {
        // Produces JSON literals for the run-time reference condition: 5 gives 5, true gives true,
        // a string is quoted and escaped, a DbObjectId gives its quoted id text, a date gives
        // {"$date":"..."}, and an enum gives its integer value.
        if (value == null)
        {
            return "null";
        }
        
        switch (value)
        {
            case DbObjectId objectId:
                return $"\"{objectId}\"";
            case string stringValue:
                return $"\"{EscapeJsonString(stringValue)}\"";
            case int or long or short or byte:
                return value.ToString()!;
            case float or double or decimal:
                return value.ToString()!;
            case bool boolValue:
                return boolValue.ToString().ToLower();
            case DateTime dateTimeValue:
                return $"{{\"$date\":\"{dateTimeValue.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.fffZ}\"}}";
            case DateTimeOffset dateTimeOffsetValue:
                return $"{{\"$date\":\"{dateTimeOffsetValue.UtcDateTime:yyyy-MM-ddTHH:mm:ss.fffZ}\"}}";
            case Guid guidValue:
                return $"\"{guidValue}\"";
            case Enum enumValue:
                return ((int)(object)enumValue).ToString(); // Convert enum to numeric value
            default:
                // For other types, treat as string
                return "\"" + EscapeJsonString(value.ToString() ?? "") + "\"";
        }
    }
    
    /// <summary>
    /// Escapes special characters in JSON strings
    /// </summary>
    /// <param name="input">String to escape</param>
    /// <returns>Escaped string</returns>
    private static string EscapeJsonString(string input)
    {
        // Backslashes are escaped first so the backslashes added for quotes and control characters
        // are not doubled: a"b becomes a\"b.
        if (string.IsNullOrEmpty(input))
            return input;
            
        return input
            .Replace("\\", "\\\\")
            .Replace("\"", "\\\"")
            .Replace("\n", "\\n")
            .Replace("\r", "\\r")
            .Replace("\t", "\\t");
    }
    
    /// <summary>
    /// Gets the naming convention from a class with DbCollectionAttribute
    /// </summary>
    /// <param name="type">Type to check for DbCollectionAttribute</param>
    /// <returns>The naming convention, defaults to SnakeCase if no type is given</returns>
    private static readonly ConcurrentDictionary<Type, DbNamingConvention> _namingConventionCache = new();
    
    /// <summary>
    /// Walks from the type up its base classes, and the first DbCollectionAttribute found decides
    /// the convention. The result is cached under the original type, so a derived class resolved
    /// through its base is scanned only once. A null type gives SnakeCase; a class chain without
    /// the attribute throws every time, since that outcome is not cached.
    /// </summary>
    private static DbNamingConvention GetNamingConventionFromClass(Type? type)
    {
        if (type != null && _namingConventionCache.TryGetValue(type, out var cached))
            return cached;
        if (type == null)
            return DbNamingConvention.SnakeCase;
            
        // Check the current type and traverse up the inheritance chain
        var currentType = type;
        while (currentType != null && currentType != typeof(object))
        {
            var collectionAttr = currentType.GetCustomAttribute<DbCollectionAttribute>();
            if (collectionAttr != null)
            {
                var naming = collectionAttr.NamingConvention;
                _namingConventionCache[type] = naming;
                return naming;
            }
                
            currentType = currentType.BaseType;
        }
        
        throw new InvalidOperationException($"Class {type.Name} or any of its base classes must have DbCollectionAttribute to determine field naming convention");
    }

    /// <summary>
    /// Converts a string to the specified naming convention
    /// </summary>
    /// <param name="input">Input string (typically snake_case or PascalCase)</param>
    /// <param name="convention">Target naming convention</param>
    /// <returns>Converted string</returns>
    private static string ConvertToNamingConvention(string input, DbNamingConvention? convention)
    {
        if (string.IsNullOrEmpty(input))
            return input;
            
        // A null or unlisted convention is treated as SnakeCase.
        return (convention ?? DbNamingConvention.SnakeCase) switch
        {
            DbNamingConvention.SnakeCase => ToSnakeCase(input),
            DbNamingConvention.CamelCase => ToCamelCase(input),
            DbNamingConvention.PascalCase => ToPascalCase(input),
            _ => ToSnakeCase(input)
        };
    }
    
    /// <summary>
    /// Converts a string to PascalCase
    /// </summary>
    /// <param name="snakeCase">Input string in snake_case format</param>
    /// <returns>Pascal case string</returns>
    private static string ToPascalCase(string snakeCase)
    {
        if (string.IsNullOrEmpty(snakeCase))
            return snakeCase;
            
        // Splits on underscores and capitalises each part: order_line_id gives OrderLineId. The
        // rest of each part is kept, so PascalCase input without underscores such as OrderId
        // stays OrderId.
        var parts = snakeCase.Split('_', StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
            return snakeCase;
            
        var result = new System.Text.StringBuilder();
        foreach (var part in parts)
        {
            if (!string.IsNullOrEmpty(part))
            {
                result.Append(char.ToUpperInvariant(part[0]));
                result.Append(part.Substring(1));
            }
        }
        
        return result.ToString();
    }
    
    /// <summary>
    /// Converts a string to snake_case
    /// </summary>
    /// <param name="pascalCase">Input string in PascalCase format</param>
    /// <returns>Snake case string</returns>
    private static string ToSnakeCase(string pascalCase)
    {
        if (string.IsNullOrEmpty(pascalCase))
            return pascalCase;
            
        var result = new System.Text.StringBuilder();
        for (int i = 0; i < pascalCase.Length; i++)
        {
            var c = pascalCase[i];
            // An underscore goes before every capital after the first character: CustomerId gives
            // customer_id, and consecutive capitals are split too, so HTMLCode gives h_t_m_l_code.
            if (char.IsUpper(c) && i > 0)
            {
                result.Append('_');
            }
            result.Append(char.ToLowerInvariant(c));
        }
        
        return result.ToString();
    }
    
    /// <summary>
    /// Converts a string to camelCase
    /// </summary>
    /// <param name="pascalCase">Input string in PascalCase format</param>
    /// <returns>Camel case string</returns>
    private static string ToCamelCase(string pascalCase)
    {
        if (string.IsNullOrEmpty(pascalCase))
            return pascalCase;
            
        // Only the first character is lowered: CustomerId gives customerId. Underscores are kept
        // as they are.
        return char.IsUpper(pascalCase[0]) 
            ? char.ToLowerInvariant(pascalCase[0]) + pascalCase.Substring(1)
            : pascalCase;
    }
    
    /// <summary>
    /// Misses are cached as null too, so asking again for an absent name does not scan the type
    /// again.
    /// </summary>
    private static readonly ConcurrentDictionary<(Type type, string name), PropertyInfo?> _propByNameCache = new();
    private PropertyInfo? GetPropertyByName(Type type, string propertyName)
    {
        var key = (type, propertyName);
        if (_propByNameCache.TryGetValue(key, out var prop))
            return prop;
        var found = type.GetProperty(propertyName);
        _propByNameCache[key] = found;
        return found;
    }

    /// <summary>
    /// Validates that required denormalized properties are properly populated with meaningful data.
    /// Optional properties may legitimately have default values.
    /// </summary>
    /// <param name="entity">The populated entity</param>
    /// <param name="denormalizedProperties">List of denormalized properties to validate</param>
    private async Task ValidatePropertyPopulation<TEntity>(
        TEntity entity, 
        List<(PropertyInfo property, DenormalizedAttribute attribute)> denormalizedProperties) 
        where TEntity : BaseEntity
    {
        // Only logs: required properties still at their default are collected as errors and
        // optional ones as warnings. Nothing is thrown and the entity is not changed, and the
        // method completes without awaiting anything.
        var validationErrors = new List<string>();
        var validationWarnings = new List<string>();
        
        foreach (var (property, attribute) in denormalizedProperties)
        {
            try
            {
                var currentValue = property.GetValue(entity);
                // The declared property type is used here, not the runtime type, so a null int?
                // counts as default while 0 in an int counts as default too.
                var isDefaultValue = IsDefaultValue(currentValue, property.PropertyType);
                var isRequired = IsPropertyRequired(property);
                
                // Check if required property has default value
                if (isRequired && isDefaultValue)
                {
                    validationErrors.Add($"Required denormalized property '{property.Name}' is not populated (has default value)");
                    continue;
                }
                
                // Check if optional property has default value (this is often expected)
                if (!isRequired && isDefaultValue)
                {
                    validationWarnings.Add($"Optional denormalized property '{property.Name}' is not populated (has default value)");
                    continue;
                }
                
                // Validate property has meaningful value
                _logger.LogDebug("Denormalized property '{PropertyName}' is properly populated", property.Name);
            }
            catch (Exception ex)
            {
                // A getter that throws is recorded as an error, and the remaining properties are
                // still checked.
                validationErrors.Add($"Error validating property '{property.Name}': {ex.Message}");
            }
        }
        
        // Log errors for required properties
        if (validationErrors.Any())
        {
            _logger.LogError("Property population validation failed for {EntityType} with {ErrorCount} errors: {Errors}", 
                typeof(TEntity).Name, validationErrors.Count, string.Join("; ", validationErrors));
        }
        
        // Log warnings for optional properties that are not populated
        if (validationWarnings.Any())
        {
            _logger.LogWarning("Property population validation completed for {EntityType} with {WarningCount} warnings: {Warnings}", 
                typeof(TEntity).Name, validationWarnings.Count, string.Join("; ", validationWarnings));
        }
        
        // Log success if no issues
        if (!validationErrors.Any() && !validationWarnings.Any())
        {
            _logger.LogDebug("All denormalized properties are properly populated for {EntityType}", typeof(TEntity).Name);
        }
    }
    
    /// <summary>
    /// Determines if a property is required (non-nullable value type or reference type without nullable annotation)
    /// </summary>
    /// <param name="property">The property to check</param>
    /// <returns>True if the property is required</returns>
    private static bool IsPropertyRequired(PropertyInfo property)
    {
        // Check if it's a non-nullable value type
        if (property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) == null)
            return true;
            
        // Check for a reference type without a nullable annotation
        if (!property.PropertyType.IsValueType && !property.GetCustomAttributes()
                .Any(a => a.GetType().FullName == "System.Runtime.CompilerServices.NullableAttribute"))
            return true;
            
        // Reached only for Nullable<T> value types, and for reference types whose property carries
        // an attribute named System.Runtime.CompilerServices.NullableAttribute; every other
        // property counts as required.
        return false;
    }

    /// <summary>
    /// Deserializes a document using BSON serialization for better support of DbField attributes and complex mappings
    /// </summary>
    /// <param name="sourceDocument">The MongoDB document as a dictionary</param>
    /// <param name="targetType">The target type to deserialize to</param>
    /// <returns>The deserialized object or null if deserialization fails</returns>
    private object? DeserializeDocumentUsingBson(Dictionary<string, object> sourceDocument, Type targetType)
    {
        // Looks up DeserializeDbRecord by name, closes it over the target type and invokes it as a
        // static method with the dictionary. A failure at any step, including one raised inside
        // the invoked method, is logged and gives null, which the caller then writes to the
        // property.
        try
        {
            // Use the existing extension method from MongoDeserializationExtensions
            var mongoDeserializationMethod = typeof(MongoDeserializationExtensions)
                .GetMethod(nameof(MongoDeserializationExtensions.DeserializeDbRecord));
            
            if (mongoDeserializationMethod != null)
            {
                var genericMethod = mongoDeserializationMethod.MakeGenericMethod(targetType);
                return genericMethod.Invoke(null, new object[] { sourceDocument });
            }
            else
            {
                _logger.LogWarning("Could not find DeserializeDbRecord extension method for type {TargetType}", targetType.Name);
                return null;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deserializing document to {TargetType} using BSON serialization", targetType.Name);
            return null;
        }
    }
}
