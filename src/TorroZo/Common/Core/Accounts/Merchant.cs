using TorroZo.Data;

namespace TorroZo.Common.Core.Accounts;

/// <summary>
/// A merchant of the platform
/// </summary>
[DbCollection("core_merchants")]
public class Merchant : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public EntityStatus Status { get; set; }
    public NumberGenerationPatterns? NumberGenerationPatterns { get; set; }
}
