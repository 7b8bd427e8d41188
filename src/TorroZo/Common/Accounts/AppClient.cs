using TorroZo.Data;

namespace TorroZo.Common.Accounts;

/// <summary>
/// A machine client of a legacy account and site, signing in with its id and secret
/// </summary>
[DbCollection("app_clients")]
public class AppClient : BaseEntity
{
    public long LegacyId { get; set; }
    public string ClientId { get; set; } = string.Empty;
    public string? ClientSecret { get; set; }
    public long AccountId { get; set; }
    public long SiteId { get; set; }
    public string? Type { get; set; }
    public string? ConsentType { get; set; }
    public EntityStatus Status { get; set; }
}
