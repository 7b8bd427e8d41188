using TorroZo.Data;

namespace TorroZo.Common.Sites;

/// <summary>
/// A URL path of a site, pointing at a page or a product
/// </summary>
[DbCollection("site_routes")]
public class SiteRoute : BaseEntity
{
    public long LegacyId { get; set; }
    public long SiteId { get; set; }
    public long? ProductId { get; set; }
    public string? UrlExpression { get; set; }
}
