using TorroZo.Data;

namespace TorroZo.Common.Sites;

/// <summary>
/// A storefront of a legacy account, found by one of its host names (stored without www. and environment suffixes)
/// </summary>
[DbCollection("sites")]
public class Site : BaseEntity
{
    public long LegacyId { get; set; }
    public long AccountId { get; set; }
    public string? Name { get; set; }
    public List<string> HostNames { get; set; } = new();
    public long ActiveThemeId { get; set; }
    public long DefaultCountryId { get; set; }
    public long DefaultCurrencyId { get; set; }
    public long DefaultLanguageId { get; set; }
    public long SalesChannelId { get; set; }
    public Dictionary<string, string> SiteSettings { get; set; } = new();
}
