using TorroZo.Data;

namespace TorroZo.Common.Shipping;

/// <summary>
/// A way of delivering orders; SiteIds and AccountIds list the legacy sites and accounts it is enabled for
/// </summary>
[DbCollection("shipping_methods")]
public class ShippingMethod : BaseEntity
{
    public long LegacyId { get; set; }
    public string? Name { get; set; }
    public decimal Rate { get; set; }
    public int DisplayOrder { get; set; }
    public List<long> SiteIds { get; set; } = new();
    public List<long> AccountIds { get; set; } = new();
}
