using TorroZo.Data;

namespace TorroZo.Common.Payments;

/// <summary>
/// A way of paying offered on sites; SiteIds and AccountIds list the legacy sites and accounts it is enabled for
/// </summary>
[DbCollection("payment_solutions")]
public class PaymentSolution : BaseEntity
{
    public long LegacyId { get; set; }
    public string? Name { get; set; }
    public PaymentMethod PaymentMethod { get; set; }
    public List<long> SiteIds { get; set; } = new();
    public List<long> AccountIds { get; set; } = new();
}
