/*
 * Titled text body of a legacy site, tied to it by the long SiteId.
 */
using TorroZo.Data;

namespace TorroZo.Common.Sites;

[DbCollection("site_contents")]
public class SiteContent : BaseEntity
{
    public long LegacyId { get; set; }
    public long SiteId { get; set; }
    public string? Title { get; set; }
    public string? Body { get; set; }
}
