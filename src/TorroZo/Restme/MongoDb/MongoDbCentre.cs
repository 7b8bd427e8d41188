/*
 * Connects to MongoDB and fixes how stored classes map to records. A static constructor registers,
 * once per process, a Decimal128 decimal serializer and a convention pack that every class map
 * gets: stored fields with no property are skipped on read, fields get configured or snake-case
 * names, DbObjectId members outside _id are written as text, and a DbObjectId _id gets an id
 * generator. Collection and field names come from the same rules the mapping uses, so
 * MongoQuery.OrderBy and the tests that drop collections find the names actually written.
 */
using System.Reflection;
using Microsoft.Extensions.Configuration;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Conventions;
using MongoDB.Bson.Serialization.Serializers;
using MongoDB.Driver;
using TorroZo.Data;
using TorroZo.Restme.MongoDb.DataTypes;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// Database centre on MongoDB: the connection string (with the database name in its path) comes from
/// ConnectionStrings:MongoDb. Collections are named by [DbCollection] or the class name in snake case; fields by
/// [DbField] or the class's naming convention (snake case by default); record ids are given on insert.
/// </summary>
public class MongoDbCentre : TorroZo.Data.DbCentre
{
    static MongoDbCentre()
    {
        // TryRegisterSerializer leaves any decimal serializer registered earlier in place.
        BsonSerializer.TryRegisterSerializer(new DecimalSerializer(BsonType.Decimal128));
        // The filter _ => true gives the pack to every class mapped after this point, not only
        // this program's record classes.
        ConventionRegistry.Register("TorroZo", new ConventionPack
        {
            new IgnoreExtraElementsConvention(true),
            new DbFieldNamingConvention(),
            new DbObjectIdReferenceConvention(),
            new DbObjectIdGeneratorConvention()
        }, _ => true);
    }

    public MongoDbCentre(IConfiguration configuration)
    {
        // Without a configured string a local server is used; the database is the URL's path, so a
        // string ending in /shop opens shop.
        var url = new MongoUrl(configuration.GetConnectionString("MongoDb") ?? "mongodb://127.0.0.1:27017/torrozo");
        Database = new MongoClient(url).GetDatabase(url.DatabaseName ?? "torrozo");
    }

    public IMongoDatabase Database { get; }

    public IMongoCollection<TEntity> GetCollection<TEntity>(string? collectionName = null) =>
        Database.GetCollection<TEntity>(collectionName ?? GetCollectionName(typeof(TEntity)));

    public IMongoCollection<BsonDocument> GetBsonCollection(string collectionName) =>
        Database.GetCollection<BsonDocument>(collectionName);

    public MongoQuery<TEntity> GetQuery<TEntity>() => new(GetCollection<TEntity>());

    public MongoQuery<Dictionary<string, object>> GetCollectionQuery(string collectionName) =>
        new(Database.GetCollection<Dictionary<string, object>>(collectionName));

    /// <summary>
    /// SpamTrainingSample, with no [DbCollection] name, becomes spam_training_sample.
    /// </summary>
    public static string GetCollectionName(Type type) =>
        type.GetCustomAttribute<DbCollectionAttribute>()?.CollectionName ?? ToNamingConvention(type.Name, DbNamingConvention.SnakeCase);

    /// <summary>The field a property of a stored class is kept under</summary>
    public static string GetFieldName(Type type, string propertyName) =>
        BsonClassMap.LookupClassMap(type).GetMemberMap(propertyName)?.ElementName ?? propertyName;

    /// <summary>
    /// Snake case puts an underscore before a capital that follows a non-capital, or that starts a
    /// word after a run of capitals: CreatedOnUtc gives created_on_utc, HTMLParser gives
    /// html_parser. Camel and Pascal change only the first letter.
    /// </summary>
    public static string ToNamingConvention(string name, DbNamingConvention convention) => convention switch
    {
        DbNamingConvention.CamelCase => char.ToLowerInvariant(name[0]) + name[1..],
        DbNamingConvention.PascalCase => char.ToUpperInvariant(name[0]) + name[1..],
        _ => string.Concat(name.Select((c, i) => i > 0 && char.IsUpper(c) && (!char.IsUpper(name[i - 1]) ||
            (i + 1 < name.Length && char.IsLower(name[i + 1]))) ? "_" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString()))
    };

    private class DbFieldNamingConvention : ConventionBase, IMemberMapConvention
    {
        public void Apply(BsonMemberMap memberMap)
        {
            // The id, and any member already mapped to _id, keeps its name.
            if (memberMap == memberMap.ClassMap.IdMemberMap || memberMap.ElementName == "_id")
                return;
            var fieldName = memberMap.MemberInfo.GetCustomAttribute<DbFieldAttribute>()?.FieldName;
            // A [DbField] name on the member wins over the class's [DbCollection] naming
            // convention.
            var convention = memberMap.ClassMap.ClassType.GetCustomAttribute<DbCollectionAttribute>()?.NamingConvention
                             ?? DbNamingConvention.SnakeCase;
            memberMap.SetElementName(fieldName ?? ToNamingConvention(memberMap.MemberName, convention));
        }
    }

    /// <summary>Ids held in a record's other fields are references, stored as their text</summary>
    private class DbObjectIdReferenceConvention : ConventionBase, IMemberMapConvention
    {
        public void Apply(BsonMemberMap memberMap)
        {
            // The _id member keeps the type's own serializer, which writes ObjectId, Int64 or
            // string by the id's form.
            if (memberMap == memberMap.ClassMap.IdMemberMap)
                return;
            // Other DbObjectId members, plain or nullable, write their text, so a numeric
            // reference 42 is stored as the string "42", not as Int64.
            if (memberMap.MemberType == typeof(DbObjectId))
                memberMap.SetSerializer(new DbObjectIdSerializer(asId: false));
            else if (memberMap.MemberType == typeof(DbObjectId?))
                memberMap.SetSerializer(new NullableSerializer<DbObjectId>(new DbObjectIdSerializer(asId: false)));
        }
    }

    /// <summary>
    /// Gives a record a new ObjectId id, or, for a [DbSequentialId] class, the next number of its collection from a counter
    /// kept in the collection db_sequences
    /// </summary>
    private class DbSequentialIdGenerator : IIdGenerator
    {
        public static DbSequentialIdGenerator Instance { get; } = new();

        public object GenerateId(object container, object document)
        {
            if (!document.GetType().IsDefined(typeof(DbSequentialIdAttribute), true))
                return DbObjectIdGenerator.Instance.GenerateId(container, document);
            // container is the collection doing the insert; its Database and CollectionNamespace
            // are read by reflection to reach the counter.
            var database = (IMongoDatabase)container.GetType().GetProperty(nameof(IMongoCollection<object>.Database))!.GetValue(container)!;
            var collection = (CollectionNamespace)container.GetType().GetProperty(nameof(IMongoCollection<object>.CollectionNamespace))!.GetValue(container)!;
            // One upsert increments seq under this collection's name and returns the new value:
            // the first insert creates the counter at 1, the next gets 2.
            var counter = database.GetCollection<BsonDocument>("db_sequences").FindOneAndUpdate(
                new BsonDocument("_id", collection.CollectionName), new BsonDocument("$inc", new BsonDocument("seq", 1L)),
                new FindOneAndUpdateOptions<BsonDocument> { IsUpsert = true, ReturnDocument = ReturnDocument.After });
            return new DbObjectId(counter["seq"].ToInt64().ToString());
        }

        public bool IsEmpty(object id) => DbObjectIdGenerator.Instance.IsEmpty(id);
    }

    private class DbObjectIdGeneratorConvention : ConventionBase, IPostProcessingConvention
    {
        public void PostProcess(BsonClassMap classMap)
        {
            // Post-processing runs once the class map is complete, so the id member is known; the
            // generator falls back to ObjectIds for classes without [DbSequentialId].
            if (classMap.IdMemberMap?.MemberType == typeof(DbObjectId))
                classMap.IdMemberMap.SetIdGenerator(DbSequentialIdGenerator.Instance);
        }
    }
}
