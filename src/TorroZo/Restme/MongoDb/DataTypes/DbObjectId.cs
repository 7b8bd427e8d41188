using System.ComponentModel;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using MongoDB.Bson;
using MongoDB.Bson.Serialization;
using MongoDB.Bson.Serialization.Attributes;
using MongoDB.Bson.Serialization.Serializers;

namespace TorroZo.Restme.MongoDb.DataTypes
{
    /// <summary>
    /// Id of a stored record. New ids are 24-hex ObjectIds; ids built from numbers keep their decimal text.
    /// A record's own id (_id) is stored as a BSON ObjectId (24-hex), Int64 (decimal) or string; ids held in other
    /// fields, as references, are stored as their text. Both read back to the same text.
    /// </summary>
    [BsonSerializer(typeof(DbObjectIdSerializer))]
    [JsonConverter(typeof(DbObjectIdJsonConverter))]
    [TypeConverter(typeof(DbObjectIdTypeConverter))]
    public readonly struct DbObjectId : IEquatable<DbObjectId>, IComparable<DbObjectId>
    {
        private readonly string? _value;

        public DbObjectId(string? value)
        {
            _value = string.IsNullOrEmpty(value) ? null : value;
        }

        public static DbObjectId Empty => default;

        public static DbObjectId NewId() => new(ObjectId.GenerateNewId().ToString());

        public static bool TryParse(string? value, out DbObjectId id)
        {
            id = default;
            if (string.IsNullOrEmpty(value) || !(ObjectId.TryParse(value, out _) || long.TryParse(value, out _)))
                return false;
            id = new DbObjectId(value);
            return true;
        }

        public bool IsEmpty => _value == null;

        public override string ToString() => _value ?? string.Empty;

        public bool Equals(DbObjectId other) => string.Equals(_value, other._value, StringComparison.OrdinalIgnoreCase);

        public override bool Equals(object? obj) => obj is DbObjectId other && Equals(other);

        public override int GetHashCode() => _value == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(_value);

        public int CompareTo(DbObjectId other)
        {
            if (long.TryParse(_value, out var left) && long.TryParse(other._value, out var right))
                return left.CompareTo(right);
            return string.Compare(_value, other._value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Numeric ids (mail records) are written from their number</summary>
        public static implicit operator DbObjectId(long value) => new(value.ToString());

        public static implicit operator DbObjectId(string? value) => new(value);

        public static bool operator ==(DbObjectId left, DbObjectId right) => left.Equals(right);

        public static bool operator !=(DbObjectId left, DbObjectId right) => !left.Equals(right);

        internal BsonValue ToBsonValue()
        {
            if (_value == null)
                return BsonNull.Value;
            if (_value.Length == 24 && ObjectId.TryParse(_value, out var objectId))
                return objectId;
            return long.TryParse(_value, out var number) ? new BsonInt64(number) : new BsonString(_value);
        }

        internal static DbObjectId FromBsonValue(BsonValue value) => value.BsonType switch
        {
            BsonType.Null => Empty,
            BsonType.ObjectId => new DbObjectId(value.AsObjectId.ToString()),
            BsonType.Int32 or BsonType.Int64 or BsonType.Double => new DbObjectId(value.ToInt64().ToString()),
            _ => new DbObjectId(value.AsString)
        };
    }

    public class DbObjectIdSerializer : SerializerBase<DbObjectId>
    {
        private readonly bool _asId;

        public DbObjectIdSerializer() : this(true)
        {
        }

        /// <param name="asId">true for an id as stored in _id, false for a reference held in a record's other fields</param>
        public DbObjectIdSerializer(bool asId)
        {
            _asId = asId;
        }

        public override DbObjectId Deserialize(BsonDeserializationContext context, BsonDeserializationArgs args) =>
            DbObjectId.FromBsonValue(BsonValueSerializer.Instance.Deserialize(context));

        public override void Serialize(BsonSerializationContext context, BsonSerializationArgs args, DbObjectId value) =>
            BsonValueSerializer.Instance.Serialize(context, _asId || value.IsEmpty ? value.ToBsonValue() : new BsonString(value.ToString()));
    }

    public class DbObjectIdJsonConverter : JsonConverter<DbObjectId>
    {
        public override DbObjectId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options) =>
            reader.TokenType == JsonTokenType.Number ? new DbObjectId(reader.GetInt64().ToString()) : new DbObjectId(reader.GetString());

        public override void Write(Utf8JsonWriter writer, DbObjectId value, JsonSerializerOptions options) =>
            writer.WriteStringValue(value.ToString());
    }

    /// <summary>Reads an id from its text (configuration values, for example)</summary>
    public class DbObjectIdTypeConverter : TypeConverter
    {
        public override bool CanConvertFrom(ITypeDescriptorContext? context, Type sourceType) => sourceType == typeof(string);

        public override object ConvertFrom(ITypeDescriptorContext? context, CultureInfo? culture, object value) => new DbObjectId((string)value);
    }

    /// <summary>
    /// Gives a new id to a record inserted with an empty DbObjectId id
    /// </summary>
    public class DbObjectIdGenerator : IIdGenerator
    {
        public static DbObjectIdGenerator Instance { get; } = new();

        public object GenerateId(object container, object document) => DbObjectId.NewId();

        public bool IsEmpty(object id) => id is not DbObjectId dbObjectId || dbObjectId.IsEmpty;
    }
}
