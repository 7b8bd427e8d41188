using System.Reflection;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data;

/// <summary>
/// A property whose value is copied from another collection: found by a reference key ("@Prop", "@Prop as field",
/// "#Prop as field", "prop:field") or by a query, and refreshed when the source changes (CascadeUpdate)
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public abstract class DenormalizedAttribute : Attribute
{
    protected DenormalizedAttribute(string fromCollection, string? referenceKey, string? query)
    {
        FromCollection = fromCollection;
        ReferenceKey = referenceKey;
        Query = new DenormalizedQuery(query ?? string.Empty);
    }

    public string FromCollection { get; }

    public string? ReferenceKey { get; }

    public DenormalizedQuery Query { get; }

    /// <summary>Groups the properties that read the same referenced document</summary>
    public string? CollectionReference { get; set; }

    public string? Sort { get; set; }

    public int Limit { get; set; }

    public bool CascadeUpdate { get; set; } = true;

    public bool IsQueryBased => !string.IsNullOrWhiteSpace(Query.Query);

    public bool IsPropertyBased => !IsQueryBased && !string.IsNullOrWhiteSpace(ReferenceKey);

    /// <summary>
    /// Splits a reference key into the property it reads, the source field it matches (null when the key names none)
    /// and whether the property is on the entity itself ("@", or no marker) or on the object held in the target ("#")
    /// </summary>
    public static (string property, string? field, bool isCurrentClass) ParseReferenceKey(string key)
    {
        key = key.Trim();
        var isCurrentClass = !key.StartsWith('#');
        if (key.StartsWith('@') || key.StartsWith('#'))
            key = key[1..];
        var parts = key.Split(" as ", 2, StringSplitOptions.TrimEntries);
        if (parts.Length == 1)
            parts = key.Split(':', 2, StringSplitOptions.TrimEntries);
        return (parts[0], parts.Length > 1 ? parts[1] : null, isCurrentClass);
    }
}

/// <summary>The filter (JSON, with @Prop placeholders) of a query-based denormalized property</summary>
public record DenormalizedQuery(string Query)
{
    public override string ToString() => Query;
}

/// <summary>A single value, or the whole document (FromField "*"), copied from the source</summary>
public class DenormalizedFieldAttribute : DenormalizedAttribute
{
    public DenormalizedFieldAttribute(string fromCollection, string? fromField = null, string? referenceKey = null, string? query = null)
        : base(fromCollection, referenceKey, query)
    {
        FromField = fromField;
    }

    public string? FromField { get; }

    public bool IsEntireDocument => FromField == "*";

    /// <summary>Marks the property holding the key other denormalized properties are found by</summary>
    public bool IsDenormalizedKey { get; set; }

    /// <summary>The source field: FromField, else the property name in its class's naming convention</summary>
    public string GetFromField(PropertyInfo property) =>
        !string.IsNullOrWhiteSpace(FromField) ? FromField : MongoDbCentre.ToNamingConvention(property.Name,
            property.DeclaringType?.GetCustomAttribute<DbCollectionAttribute>()?.NamingConvention ?? DbNamingConvention.SnakeCase);
}

/// <summary>A list of documents copied from the source collection</summary>
public class DenormalizedCollectionAttribute : DenormalizedAttribute
{
    public DenormalizedCollectionAttribute(string fromCollection, string? referenceKey = null, string? query = null)
        : base(fromCollection, referenceKey, query)
    {
    }

    /// <summary>The field of the source documents that refers back to this entity</summary>
    public string? ReferencedByProperty { get; set; }
}
