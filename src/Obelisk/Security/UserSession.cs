using TorroZo.Common.Obelisk.Email;

namespace TorroZo.Services.Obelisk.Security;

/// <summary>
/// A signed-in mail user's session and the payload of its JWT access token
/// </summary>
public class UserSession
{
    public string Id { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public string Username { get; set; } = string.Empty;
    public string JwtToken { get; set; } = string.Empty;
    public string RefreshToken { get; set; } = string.Empty;
    public string Protocol { get; set; } = string.Empty;
    public string ClientIp { get; set; } = string.Empty;
    /// <summary>Set on sessions created at sign-in; sessions rebuilt from a token carry none</summary>
    public MailUser? User { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public DateTime? TokenExpiry { get; set; }
    public DateTime? LastAccessedAt { get; set; }
    public bool IsActive { get; set; }
    public List<string> Roles { get; set; } = new();
    public List<string> Permissions { get; set; } = new();
    public Dictionary<string, string> Claims { get; set; } = new();
}
