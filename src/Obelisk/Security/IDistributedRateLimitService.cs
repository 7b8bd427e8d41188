namespace TorroZo.Services.Obelisk.Security;

/// <summary>
/// Interface for distributed rate limiting service
/// </summary>
public interface IDistributedRateLimitService
{
    /// <summary>
    /// Checks if a request is allowed based on rate limiting rules
    /// </summary>
    /// <param name="key">Rate limit key (IP address, user ID, etc.)</param>
    /// <param name="maxRequests">Maximum number of requests allowed</param>
    /// <param name="window">Time window for the limit</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Rate limit result</returns>
    Task<RateLimitResult> IsAllowedAsync(string key, int maxRequests, TimeSpan window, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if a request is allowed based on IP address and protocol
    /// </summary>
    /// <param name="clientIp">Client IP address</param>
    /// <param name="protocol">Email protocol (SMTP, IMAP, etc.)</param>
    /// <param name="action">Action being performed</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Rate limit result</returns>
    Task<RateLimitResult> IsAllowedAsync(string clientIp, string protocol, string action, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets current rate limit status for a key
    /// </summary>
    /// <param name="key">Rate limit key</param>
    /// <param name="window">Time window</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Current rate limit status</returns>
    Task<RateLimitStatus> GetStatusAsync(string key, TimeSpan window, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Resets rate limit for a specific key
    /// </summary>
    /// <param name="key">Rate limit key to reset</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if reset successfully</returns>
    Task<bool> ResetAsync(string key, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Blocks an IP address for a specified duration
    /// </summary>
    /// <param name="clientIp">IP address to block</param>
    /// <param name="duration">Block duration</param>
    /// <param name="reason">Reason for blocking</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if blocked successfully</returns>
    Task<bool> BlockIpAsync(string clientIp, TimeSpan duration, string reason, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if an IP address is blocked
    /// </summary>
    /// <param name="clientIp">IP address to check</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if blocked</returns>
    Task<bool> IsIpBlockedAsync(string clientIp, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Removes IP address from block list
    /// </summary>
    /// <param name="clientIp">IP address to unblock</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if unblocked successfully</returns>
    Task<bool> UnblockIpAsync(string clientIp, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if a key is currently rate limited
    /// </summary>
    /// <param name="key">Rate limit key</param>
    /// <param name="maxRequests">Maximum number of requests</param>
    /// <param name="window">Time window</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if rate limited</returns>
    Task<bool> IsRateLimitedAsync(string key, int maxRequests, TimeSpan window, CancellationToken cancellationToken = default);
}
