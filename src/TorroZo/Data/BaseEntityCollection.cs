namespace TorroZo.Data;

/// <summary>
/// A list of records held inside another record
/// </summary>
public class BaseEntityCollection<T> : List<T>
{
}
