namespace TorroZo.Data;

/// <summary>
/// Names the stored field of a property, overriding the naming convention
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class DbFieldAttribute : Attribute
{
    public DbFieldAttribute(string? fieldName = null)
    {
        FieldName = fieldName;
    }

    public string? FieldName { get; }
}
