namespace TorroZo.Common.Obelisk.Infrastructure;

public interface IDistributedRateLimitService
{
    /// <summary>
    /// Check if a key (IP, user, etc.) has exceeded the rate limit
    /// </summary>
    /// <param name="key">Rate limit key (IP address, user ID, etc.)</param>
    /// <param name="maxRequests">Maximum requests allowed in the time window</param>
    /// <param name="window">Time window for rate limiting</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if rate limit is exceeded</returns>
    Task<bool> IsRateLimitedAsync(string key, int maxRequests, TimeSpan window, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get current request count for a key
    /// </summary>
    /// <param name="key">Rate limit key</param>
    /// <param name="window">Time window for counting</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Current request count</returns>
    Task<int> GetCurrentCountAsync(string key, TimeSpan window, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Increment request count for a key
    /// </summary>
    /// <param name="key">Rate limit key</param>
    /// <param name="window">Time window for counting</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if increment was successful</returns>
    Task<bool> IncrementCounterAsync(string key, TimeSpan window, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Reset rate limit counter for a key
    /// </summary>
    /// <param name="key">Rate limit key</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if reset was successful</returns>
    Task<bool> ResetCounterAsync(string key, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get multiple rate limit counters at once (batch operation)
    /// </summary>
    /// <param name="keys">List of rate limit keys</param>
    /// <param name="window">Time window for counting</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Dictionary of key -> count</returns>
    Task<Dictionary<string, int>> GetMultipleCountsAsync(List<string> keys, TimeSpan window, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Set custom rate limit for a specific key
    /// </summary>
    /// <param name="key">Rate limit key</param>
    /// <param name="maxRequests">Custom maximum requests</param>
    /// <param name="window">Custom time window</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if rate limit was set</returns>
    Task<bool> SetRateLimitAsync(string key, int maxRequests, TimeSpan window, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get rate limit information for a key
    /// </summary>
    /// <param name="key">Rate limit key</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Rate limit information</returns>
    Task<RateLimitInfo?> GetRateLimitInfoAsync(string key, CancellationToken cancellationToken = default);
}
