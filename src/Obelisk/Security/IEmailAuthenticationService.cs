using MimeKit;

namespace TorroZo.Services.Obelisk.Security;

/// <summary>
/// Service interface for email authentication (SPF, DKIM, DMARC)
/// </summary>
public interface IEmailAuthenticationService
{
    /// <summary>
    /// Validates SPF (Sender Policy Framework) for an incoming email
    /// </summary>
    /// <param name="senderIp">IP address of the sender</param>
    /// <param name="senderDomain">Domain claiming to send the email</param>
    /// <param name="heloHostname">HELO/EHLO hostname</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>SPF validation result</returns>
    Task<SpfResult> ValidateSpfAsync(string senderIp, string senderDomain, string heloHostname, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Validates DKIM (DomainKeys Identified Mail) signature
    /// </summary>
    /// <param name="message">Email message to validate</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>DKIM validation result</returns>
    Task<DkimResult> ValidateDkimAsync(MimeMessage message, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Signs outgoing email with DKIM
    /// </summary>
    /// <param name="message">Email message to sign</param>
    /// <param name="domain">Domain for signing</param>
    /// <param name="selector">DKIM selector</param>
    /// <param name="privateKey">DKIM private key</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if signing successful</returns>
    Task<bool> SignDkimAsync(MimeMessage message, string domain, string selector, string privateKey, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Validates DMARC (Domain-based Message Authentication, Reporting and Conformance)
    /// </summary>
    /// <param name="fromDomain">From header domain</param>
    /// <param name="spfResult">SPF validation result</param>
    /// <param name="dkimResult">DKIM validation result</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>DMARC validation result</returns>
    Task<DmarcResult> ValidateDmarcAsync(string fromDomain, SpfResult spfResult, DkimResult dkimResult, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Performs comprehensive email authentication validation
    /// </summary>
    /// <param name="message">Email message to validate</param>
    /// <param name="senderIp">Sender IP address</param>
    /// <param name="heloHostname">HELO hostname</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Comprehensive authentication result</returns>
    Task<EmailAuthenticationResult> ValidateEmailAsync(MimeMessage message, string senderIp, string heloHostname, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Signs outgoing email with all available authentication methods
    /// </summary>
    /// <param name="message">Email message to sign</param>
    /// <param name="domain">Domain for signing</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if signing successful</returns>
    Task<bool> SignOutgoingEmailAsync(MimeMessage message, string domain, CancellationToken cancellationToken = default);
}
