namespace TorroZo.Data;

/// <summary>
/// Base of every stored record: its id is stored as _id and given on insert when empty
/// </summary>
public abstract class BaseEntity
{
    public DbObjectId Id { get; set; }

    public DateTime CreatedOnUtc { get; set; }

    public DateTime? UpdatedOnUtc { get; set; }
}
