using System.Text.Json;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;

namespace TorroZo.Restme.MongoDb;

public static class MongoDeserializationExtensions
{
    /// <summary>Reads a stored record, given as a dictionary of its fields, into its class through the BSON mapping</summary>
    public static T? DeserializeDbRecord<T>(this Dictionary<string, object> doc) =>
        BsonSerializer.Deserialize<T>(BsonDocument.Parse(JsonSerializer.Serialize(doc)));
}
