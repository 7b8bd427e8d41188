using TorroZo.Data;

namespace TorroZo.Common.Sites;

/// <summary>
/// A navigation entry (category) of a site; ProductIds lists the legacy products filed under it
/// </summary>
[DbCollection("site_navigation_items")]
public class OSiteNavigationItem : BaseEntity
{
    public long LegacyId { get; set; }
    public long SiteId { get; set; }
    public long? ParentId { get; set; }
    public string? Title { get; set; }
    public string? Url { get; set; }
    public int DisplayOrder { get; set; }
    public List<long> ProductIds { get; set; } = new();
}
