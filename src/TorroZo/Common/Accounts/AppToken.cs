using TorroZo.Data;

namespace TorroZo.Common.Accounts;

/// <summary>
/// A token issued to an app client (a refresh token, for example)
/// </summary>
[DbCollection("app_tokens")]
public class AppToken : BaseEntity
{
    public long AppClientId { get; set; }
    public AppTokenType TokenType { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Payload { get; set; } = string.Empty;
    public string ConcurrencyToken { get; set; } = string.Empty;
    public DateTime ExpiresOnUtc { get; set; }
    public EntityStatus Status { get; set; }
}
