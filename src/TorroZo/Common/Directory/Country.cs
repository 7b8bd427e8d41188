using TorroZo.Data;

namespace TorroZo.Common.Directory;

/// <summary>
/// A country; SiteIds and AccountIds list the legacy sites and accounts it is enabled for
/// </summary>
[DbCollection("countries")]
public class Country : BaseEntity
{
    public long LegacyId { get; set; }
    public string? Name { get; set; }
    public string? TwoLetterIsoCode { get; set; }
    public string? ThreeLetterIsoCode { get; set; }
    public List<long> SiteIds { get; set; } = new();
    public List<long> AccountIds { get; set; } = new();
}
