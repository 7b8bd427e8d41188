using MimeKit;

namespace TorroZo.Services.Obelisk.Email;

/// <summary>
/// Service interface for SMTP operations
/// </summary>
public interface ISmtpService
{
    /// <summary>
    /// Validates if a sender is allowed to send emails
    /// </summary>
    /// <param name="sender">Sender email address</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if sender is allowed, false otherwise</returns>
    Task<bool> ValidateSenderAsync(string sender, CancellationToken cancellationToken);
    
    /// <summary>
    /// Validates if a recipient is allowed to receive emails
    /// </summary>
    /// <param name="recipient">Recipient email address</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if recipient is allowed, false otherwise</returns>
    Task<bool> ValidateRecipientAsync(string recipient, CancellationToken cancellationToken);
    
    /// <summary>
    /// Authenticates a user for SMTP relay
    /// </summary>
    /// <param name="username">Username or email address</param>
    /// <param name="password">User password</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if authentication is successful, false otherwise</returns>
    Task<bool> AuthenticateUserAsync(string username, string password, CancellationToken cancellationToken);
    
    /// <summary>
    /// Checks if relay is allowed for the specified addresses
    /// </summary>
    /// <param name="fromAddress">Sender address</param>
    /// <param name="toAddress">Recipient address</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if relay is allowed, false otherwise</returns>
    Task<bool> IsRelayAllowedAsync(string fromAddress, string toAddress, CancellationToken cancellationToken);
    
    /// <summary>
    /// Processes an incoming email message
    /// </summary>
    /// <param name="message">MIME message</param>
    /// <param name="clientIp">Client IP address</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if message was processed successfully, false otherwise</returns>
    Task<bool> ProcessIncomingEmailAsync(MimeMessage message, string clientIp, CancellationToken cancellationToken);
    
    /// <summary>
    /// Checks if an IP address or domain is blacklisted
    /// </summary>
    /// <param name="address">IP address or domain name</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if blacklisted, false otherwise</returns>
    Task<bool> IsBlacklistedAsync(string address, CancellationToken cancellationToken);
}
