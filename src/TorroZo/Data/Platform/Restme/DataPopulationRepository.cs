/*
 * Reads, replaces and queries MongoDB documents through a database centre that must be a
 * MongoDbCentre at run time. Typed reads and replaces match on the id as a DbObjectId. The raw
 * query path parses a JSON filter, converts text ids under _id into stored ids, applies the sort
 * and limit, and can flatten the BSON results into plain .NET dictionaries, lists and values.
 */
using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Platform.Restme;

/// <summary>
/// Reads and saves the records whose denormalized fields are filled, and runs the raw look-up queries of the filling
/// </summary>
public class DataPopulationRepository<T> where T : TorroZo.Data.DbCentre
{
    public DataPopulationRepository(T dbCentre)
    {
        DbCentre = dbCentre;
    }

    public T DbCentre { get; }

    /// <summary>
    /// T is only constrained to DbCentre, so this cast throws on first use when the centre is not a
    /// MongoDbCentre.
    /// </summary>
    private MongoDbCentre Mongo => (MongoDbCentre)(object)DbCentre;

    public async Task<TEntity?> GetEntityByIdAsync<TEntity>(string id) where TEntity : BaseEntity =>
        await Mongo.GetCollection<TEntity>().Find(Builders<TEntity>.Filter.Eq(e => e.Id, new DbObjectId(id))).FirstOrDefaultAsync();

    /// <summary>
    /// Filters on the literal _id field, so this works for a TEntity that does not derive from
    /// BaseEntity.
    /// </summary>
    public async Task<TEntity?> GetByIdAsync<TEntity>(string id, CancellationToken cancellationToken) =>
        await Mongo.GetCollection<TEntity>().Find(Builders<TEntity>.Filter.Eq("_id", new DbObjectId(id))).FirstOrDefaultAsync(cancellationToken);

    public async Task<bool> UpdateEntityAsync<TEntity>(TEntity entity)
    {
        // Reflection is used because TEntity is unconstrained. The type must have an Id property
        // holding a non-null DbObjectId, or this line throws.
        var id = (DbObjectId)typeof(TEntity).GetProperty(nameof(BaseEntity.Id))!.GetValue(entity)!;
        var result = await Mongo.GetCollection<TEntity>().ReplaceOneAsync(new BsonDocument("_id", id.ToBsonValue()), entity);
        // Returns false when no document has that id, because the replace is not an upsert.
        return result.MatchedCount > 0;
    }

    /// <summary>Runs a JSON filter (shell forms such as ObjectId("...") allowed); a limit of -1 reads every match</summary>
    public async Task<List<Dictionary<string, object?>>> ExecuteQueryAsync(string collectionName, string filterJson, string? sortJson, int limit)
    {
        var documents = await ExecuteQueryAsync(collectionName, BsonDocument.Parse(filterJson), sortJson, limit);
        // Each top-level result is a document, so ToPlainValue always yields a dictionary and the
        // cast holds.
        return documents.Select(d => (Dictionary<string, object?>)ToPlainValue(d)!).ToList();
    }

    /// <summary>Runs a filter; ids given as text for _id are matched as the stored ids</summary>
    public async Task<List<BsonDocument>> ExecuteQueryAsync(string collectionName, BsonDocument filter, string? sortJson, int limit)
    {
        // Only a top-level _id is converted. For example, {"_id": {"$in": [text ids]}} has each
        // string turned into a stored id.
        if (filter.TryGetValue("_id", out var id))
            filter["_id"] = ToStoredId(id);
        var find = Mongo.GetBsonCollection(collectionName).Find(filter);
        if (!string.IsNullOrWhiteSpace(sortJson))
            find = find.Sort(BsonDocument.Parse(sortJson));
        // A limit of zero or below, such as -1, sets no limit, so every match is read.
        if (limit > 0)
            find = find.Limit(limit);
        return await find.ToListAsync();
    }

    /// <summary>
    /// Recurses through arrays and operator documents, keeping operator names. Non-string values,
    /// such as true under $exists, pass through unchanged.
    /// </summary>
    private static BsonValue ToStoredId(BsonValue id) => id switch
    {
        BsonString text => new DbObjectId(text.Value).ToBsonValue(),
        BsonArray ids => new BsonArray(ids.Select(ToStoredId)),
        BsonDocument operators => new BsonDocument(operators.Select(e => new BsonElement(e.Name, ToStoredId(e.Value)))),
        _ => id
    };

    /// <summary>
    /// ObjectIds become strings and Decimal128 becomes decimal. Other types go through
    /// BsonTypeMapper.
    /// </summary>
    private static object? ToPlainValue(BsonValue value) => value.BsonType switch
    {
        BsonType.Document => value.AsBsonDocument.ToDictionary(e => e.Name, e => ToPlainValue(e.Value)),
        BsonType.Array => value.AsBsonArray.Select(ToPlainValue).ToList(),
        BsonType.ObjectId => value.AsObjectId.ToString(),
        BsonType.Decimal128 => (decimal)value.AsDecimal128,
        BsonType.Null => null,
        _ => BsonTypeMapper.MapToDotNetValue(value)
    };
}
