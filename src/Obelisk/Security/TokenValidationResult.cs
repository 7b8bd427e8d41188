namespace TorroZo.Services.Obelisk.Security;

/// <summary>
/// The outcome of checking a JWT access token, with the session rebuilt from its claims when valid
/// </summary>
public class TokenValidationResult
{
    public bool IsValid { get; set; }
    public bool IsExpired { get; set; }
    public string? ErrorMessage { get; set; }
    public UserSession? Session { get; set; }
    public DateTime? ExpiresAt { get; set; }
}
