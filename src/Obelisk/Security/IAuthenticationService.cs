using TorroZo.Common.Obelisk.Email;

namespace TorroZo.Services.Obelisk.Security;

/// <summary>
/// Service interface for Obelisk Mail Server authentication
/// </summary>
public interface IAuthenticationService
{
    /// <summary>
    /// Authenticates a user with username and password
    /// </summary>
    /// <param name="username">Username or email address</param>
    /// <param name="password">User password</param>
    /// <param name="protocol">Requesting protocol (IMAP, SMTP, CalDAV, CardDAV)</param>
    /// <param name="clientIp">Client IP address</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Authentication result</returns>
    Task<AuthenticationResult> AuthenticateAsync(string username, string password, string protocol, string clientIp, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Creates a new user session
    /// </summary>
    /// <param name="user">Authenticated user</param>
    /// <param name="protocol">Requesting protocol</param>
    /// <param name="clientIp">Client IP address</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Created session</returns>
    Task<UserSession> CreateSessionAsync(MailUser user, string protocol, string clientIp, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Validates an existing session token
    /// </summary>
    /// <param name="token">Session token</param>
    /// <param name="protocol">Requesting protocol</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Session if valid, null otherwise</returns>
    Task<UserSession?> ValidateSessionAsync(string token, string protocol, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Invalidates a session
    /// </summary>
    /// <param name="token">Session token</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if session was invalidated</returns>
    Task<bool> InvalidateSessionAsync(string token, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if a user exists
    /// </summary>
    /// <param name="username">Username to check</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if user exists</returns>
    Task<bool> UserExistsAsync(string username, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if a user has permission for a specific action
    /// </summary>
    /// <param name="session">User session</param>
    /// <param name="action">Action to check</param>
    /// <param name="resource">Resource being accessed</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if user has permission</returns>
    Task<bool> CanPerformActionAsync(UserSession session, string action, string? resource, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Updates user's last login timestamp
    /// </summary>
    /// <param name="userId">User ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if updated successfully</returns>
    Task<bool> UpdateLastLoginAsync(string userId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if an account is locked due to failed attempts
    /// </summary>
    /// <param name="username">Username to check</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if account is locked</returns>
    Task<bool> IsAccountLockedAsync(string username, CancellationToken cancellationToken = default);
}
