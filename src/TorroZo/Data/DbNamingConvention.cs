namespace TorroZo.Data;

/// <summary>
/// How property names become field names in a collection
/// </summary>
public enum DbNamingConvention
{
    SnakeCase,
    CamelCase,
    PascalCase
}
