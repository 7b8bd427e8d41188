using TorroZo.Data;

namespace TorroZo.Common.Directory;

/// <summary>
/// A language; SiteIds and AccountIds list the legacy sites and accounts it is enabled for
/// </summary>
[DbCollection("languages")]
public class Language : BaseEntity
{
    public long LegacyId { get; set; }
    public string? Name { get; set; }
    public string? Alpha2 { get; set; }
    public string? Alpha3B { get; set; }
    public string? Alpha3T { get; set; }
    public EntityStatus Status { get; set; }
    public List<long> SiteIds { get; set; } = new();
    public List<long> AccountIds { get; set; } = new();
}
