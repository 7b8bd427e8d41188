/*
 * Named legacy theme whose settings are string key/value pairs, stored in site_themes.
 */
using TorroZo.Data;

namespace TorroZo.Common.Sites;

[DbCollection("site_themes")]
public class SiteTheme : BaseEntity
{
    public long LegacyId { get; set; }
    public string? Name { get; set; }
    public Dictionary<string, string> Settings { get; set; } = new();
}
