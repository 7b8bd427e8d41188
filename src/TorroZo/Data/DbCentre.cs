namespace TorroZo.Data;

/// <summary>
/// Base of every database centre: the store that repositories read and write through
/// </summary>
public abstract class DbCentre
{
}
