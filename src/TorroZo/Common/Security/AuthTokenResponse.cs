using System.Text.Json.Serialization;

namespace TorroZo.Common.Security;

/// <summary>
/// Tokens issued at sign-in (the sign-in server's token answer uses the same JSON names)
/// </summary>
public class AuthTokenResponse
{
    [JsonPropertyName("access_token")]
    public string AccessToken { get; set; } = string.Empty;

    [JsonPropertyName("refresh_token")]
    public string? RefreshToken { get; set; }

    [JsonPropertyName("token_type")]
    public string? TokenType { get; set; }

    [JsonPropertyName("expires_in")]
    public int ExpiresIn { get; set; }

    [JsonPropertyName("refresh_expires_in")]
    public int RefreshExpiresIn { get; set; }

    public DateTime CreatedOnUtc { get; set; } = DateTime.UtcNow;
}

/// <summary>The sign-in server's error answer</summary>
public class AuthTokenErrorResponse
{
    [JsonPropertyName("error")]
    public string? Error { get; set; }

    [JsonPropertyName("error_description")]
    public string? ErrorDescription { get; set; }
}
