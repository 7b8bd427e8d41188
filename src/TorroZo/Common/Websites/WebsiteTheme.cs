/*
 * Named website theme whose settings are string key/value pairs, stored in website_themes.
 */
using TorroZo.Data;

namespace TorroZo.Common.Websites;

[DbCollection("website_themes")]
public class WebsiteTheme : BaseEntity
{
    public string? Name { get; set; }
    public Dictionary<string, string> Settings { get; set; } = new();
}
