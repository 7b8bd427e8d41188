using TorroZo.Data;

namespace TorroZo.Common.Sales;

/// <summary>
/// A channel a legacy account sells through (web shop, marketplace, ...)
/// </summary>
[DbCollection("sales_channels")]
public class SalesChannel : BaseEntity
{
    public long LegacyId { get; set; }
    public long AccountId { get; set; }
    public string? Name { get; set; }
}
