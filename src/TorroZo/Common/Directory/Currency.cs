using TorroZo.Data;

namespace TorroZo.Common.Directory;

/// <summary>
/// A currency; SiteIds and AccountIds list the legacy sites and accounts it is enabled for
/// </summary>
[DbCollection("currencies")]
public class Currency : BaseEntity
{
    public long LegacyId { get; set; }
    public string? Name { get; set; }
    public string? ThreeLetterCode { get; set; }
    public string? Display { get; set; }
    public decimal RateToOeSterling { get; set; }
    public EntityStatus Status { get; set; }
    public List<long> SiteIds { get; set; } = new();
    public List<long> AccountIds { get; set; } = new();
}
