/*
 * Holds the stored form of a merchant's connection to one social platform, including the access
 * token and the token's expiry time.
 */
using TorroZo.Data;

namespace TorroZo.Common.Biz.Marketing;

/// <summary>
/// A merchant's connected account on a social platform
/// </summary>
[DbCollection("biz_marketing_social_accounts")]
public class SocialMediaAccount : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public SocialMediaPlatform Platform { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public string AccountHandle { get; set; } = string.Empty;
    /// <summary>
    /// Stored here but not included in SocialMediaAccountResponse, so account responses carry no
    /// token.
    /// </summary>
    public string AccessToken { get; set; } = string.Empty;
    public string? ProfileImageUrl { get; set; }
    public bool IsConnected { get; set; }
    public DateTime? TokenExpiresUtc { get; set; }
}
