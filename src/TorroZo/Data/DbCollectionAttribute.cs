namespace TorroZo.Data;

/// <summary>
/// Names the collection a record class is stored in, and how its fields are named
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public class DbCollectionAttribute : Attribute
{
    public DbCollectionAttribute(string collectionName)
    {
        CollectionName = collectionName;
    }

    public string CollectionName { get; }

    public DbNamingConvention NamingConvention { get; set; } = DbNamingConvention.SnakeCase;
}
