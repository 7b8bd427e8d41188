using TorroZo.Data;

namespace TorroZo.Common;

/// <summary>
/// A key/value setting of the platform, filed under a category
/// </summary>
[DbCollection("system_settings")]
public class SystemSetting : BaseEntity
{
    public string Key { get; set; } = string.Empty;
    public string? Value { get; set; }
    public string? Category { get; set; }
    public string? Description { get; set; }
    public DateTime? ModifiedOnUtc { get; set; }
    public EntityStatus Status { get; set; }
}
