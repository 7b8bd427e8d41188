/*
 * Website text content, linked by a DbObjectId WebsiteId and stored in website_contents.
 */
using TorroZo.Data;

namespace TorroZo.Common.Websites;

[DbCollection("website_contents")]
public class SiteContent : BaseEntity
{
    public DbObjectId WebsiteId { get; set; }
    public string? Title { get; set; }
    public string? Body { get; set; }
}
