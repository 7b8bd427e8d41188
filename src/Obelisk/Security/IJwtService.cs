using System.Security.Claims;

namespace TorroZo.Services.Obelisk.Security;

/// <summary>
/// Interface for JWT token management
/// </summary>
public interface IJwtService
{
    /// <summary>
    /// Generates a JWT access token
    /// </summary>
    /// <param name="session">User session data</param>
    /// <returns>JWT access token</returns>
    string GenerateAccessToken(UserSession session);
    
    /// <summary>
    /// Generates a JWT refresh token
    /// </summary>
    /// <returns>JWT refresh token</returns>
    string GenerateRefreshToken();
    
    /// <summary>
    /// Validates a JWT token
    /// </summary>
    /// <param name="token">JWT token to validate</param>
    /// <returns>Token validation result</returns>
    TokenValidationResult ValidateToken(string token);
    
    /// <summary>
    /// Gets claims principal from JWT token
    /// </summary>
    /// <param name="token">JWT token</param>
    /// <returns>Claims principal or null if invalid</returns>
    ClaimsPrincipal? GetPrincipalFromToken(string token);
    
    /// <summary>
    /// Refreshes an access token using a refresh token
    /// </summary>
    /// <param name="refreshToken">Refresh token</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>New user session with updated tokens</returns>
    Task<UserSession?> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Revokes a refresh token
    /// </summary>
    /// <param name="refreshToken">Refresh token to revoke</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if revoked successfully</returns>
    Task<bool> RevokeRefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets the time remaining until the token expires
    /// </summary>
    /// <param name="token">JWT token</param>
    /// <returns>Remaining time or null if invalid</returns>
    TimeSpan? GetTokenTimeRemaining(string token);
    
    /// <summary>
    /// Gets user ID from JWT token
    /// </summary>
    /// <param name="token">JWT token</param>
    /// <returns>User ID or null if invalid</returns>
    string? GetUserIdFromToken(string token);
    
    /// <summary>
    /// Gets username from JWT token
    /// </summary>
    /// <param name="token">JWT token</param>
    /// <returns>Username or null if invalid</returns>
    string? GetUsernameFromToken(string token);
    
    /// <summary>
    /// Checks if token is blacklisted
    /// </summary>
    /// <param name="token">JWT token to check</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if token is blacklisted</returns>
    Task<bool> IsTokenBlacklistedAsync(string token, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Blacklists a token
    /// </summary>
    /// <param name="token">Token to blacklist</param>
    /// <param name="expiry">Token expiry time</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if blacklisted successfully</returns>
    Task<bool> BlacklistTokenAsync(string token, DateTime expiry, CancellationToken cancellationToken = default);
}
