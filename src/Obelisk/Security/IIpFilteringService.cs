namespace TorroZo.Services.Obelisk.Security;

/// <summary>
/// Interface for IP filtering and geo-blocking operations
/// </summary>
public interface IIpFilteringService
{
    /// <summary>
    /// Checks if IP address is allowed based on filtering rules
    /// </summary>
    /// <param name="clientIp">Client IP address</param>
    /// <param name="protocol">Protocol being accessed</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>IP filter result</returns>
    Task<IpFilterResult> IsIpAllowedAsync(string clientIp, string protocol, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Adds IP address to whitelist
    /// </summary>
    /// <param name="ipAddress">IP address to whitelist</param>
    /// <param name="reason">Reason for whitelisting</param>
    /// <param name="expiresAt">Expiration date (null for permanent)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if added successfully</returns>
    Task<bool> WhitelistIpAsync(string ipAddress, string reason, DateTime? expiresAt = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Adds IP address to blacklist
    /// </summary>
    /// <param name="ipAddress">IP address to blacklist</param>
    /// <param name="reason">Reason for blacklisting</param>
    /// <param name="expiresAt">Expiration date (null for permanent)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if added successfully</returns>
    Task<bool> BlacklistIpAsync(string ipAddress, string reason, DateTime? expiresAt = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Removes IP address from whitelist
    /// </summary>
    /// <param name="ipAddress">IP address to remove</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if removed successfully</returns>
    Task<bool> RemoveFromWhitelistAsync(string ipAddress, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Removes IP address from blacklist
    /// </summary>
    /// <param name="ipAddress">IP address to remove</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if removed successfully</returns>
    Task<bool> RemoveFromBlacklistAsync(string ipAddress, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets all whitelisted IP addresses
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of whitelisted IP addresses</returns>
    Task<List<IpListEntry>> GetWhitelistedIpsAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets all blacklisted IP addresses
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of blacklisted IP addresses</returns>
    Task<List<IpListEntry>> GetBlacklistedIpsAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Checks if IP address is in greylist
    /// </summary>
    /// <param name="clientIp">Client IP address</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Greylist check result</returns>
    Task<GreylistResult> CheckGreylistAsync(string clientIp, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Adds IP address to greylist
    /// </summary>
    /// <param name="clientIp">Client IP address</param>
    /// <param name="senderEmail">Sender email address</param>
    /// <param name="recipientEmail">Recipient email address</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if added successfully</returns>
    Task<bool> AddToGreylistAsync(string clientIp, string senderEmail, string recipientEmail, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Performs comprehensive IP security analysis
    /// </summary>
    /// <param name="clientIp">Client IP address</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>IP security analysis result</returns>
    Task<IpSecurityAnalysis> AnalyzeIpSecurityAsync(string clientIp, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Automatically blocks IP based on suspicious activity
    /// </summary>
    /// <param name="clientIp">Client IP address</param>
    /// <param name="reason">Block reason</param>
    /// <param name="severity">Threat severity</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if blocked successfully</returns>
    Task<bool> AutoBlockIpAsync(string clientIp, string reason, SecurityEventSeverity severity, CancellationToken cancellationToken = default);
}
