/*
 * Forwards each call unchanged, with the same arguments and cancellation token, to a concrete
 * SmtpService. Any exception from that service is logged and turned into a false result, so
 * callers get false instead of an exception, and false covers both a refusal and a failure. Only
 * the two injected dependencies are stored, so the methods can be called in any order.
 */
using Microsoft.Extensions.Logging;
using MimeKit;

namespace TorroZo.Services.Obelisk.Email;

/// <summary>
/// Adapter that wraps SmtpService to implement ISmtpService interface
/// </summary>
public class SmtpServiceAdapter : ISmtpService
{
    /// <summary>
    /// Every method of the adapter goes through this instance, adding only the try/catch around
    /// each call.
    /// </summary>
    private readonly SmtpService _smtpService;
    private readonly ILogger<SmtpServiceAdapter> _logger;

    public SmtpServiceAdapter(SmtpService smtpService, ILogger<SmtpServiceAdapter> logger)
    {
        _smtpService = smtpService;
        _logger = logger;
    }

    public async Task<bool> ValidateSenderAsync(string sender, CancellationToken cancellationToken)
    {
        try
        {
            return await _smtpService.ValidateSenderAsync(sender, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating sender {Sender}", sender);
            // Cancellation also ends up here because OperationCanceledException derives from
            // Exception, so a cancelled check returns false instead of throwing.
            return false;
        }
    }

    public async Task<bool> ValidateRecipientAsync(string recipient, CancellationToken cancellationToken)
    {
        try
        {
            return await _smtpService.ValidateRecipientAsync(recipient, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating recipient {Recipient}", recipient);
            return false;
        }
    }

    public async Task<bool> AuthenticateUserAsync(string username, string password, CancellationToken cancellationToken)
    {
        try
        {
            return await _smtpService.AuthenticateUserAsync(username, password, cancellationToken);
        }
        catch (Exception ex)
        {
            // Only the username is passed to the logger; the password is not.
            _logger.LogError(ex, "Error authenticating user {Username}", username);
            return false;
        }
    }

    public async Task<bool> IsRelayAllowedAsync(string fromAddress, string toAddress, CancellationToken cancellationToken)
    {
        try
        {
            return await _smtpService.IsRelayAllowedAsync(fromAddress, toAddress, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking relay permission from {FromAddress} to {ToAddress}", fromAddress, toAddress);
            return false;
        }
    }

    public async Task<bool> ProcessIncomingEmailAsync(MimeMessage message, string clientIp, CancellationToken cancellationToken)
    {
        try
        {
            return await _smtpService.ProcessIncomingEmailAsync(message, clientIp, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing incoming email from {ClientIp}", clientIp);
            // The caller cannot tell a rejected message from one whose processing threw.
            return false;
        }
    }

    public async Task<bool> IsBlacklistedAsync(string address, CancellationToken cancellationToken)
    {
        try
        {
            return await _smtpService.IsBlacklistedAsync(address, cancellationToken);
        }
        catch (Exception ex)
        {
            // Here false means not blacklisted, so when the lookup throws the address passes this
            // check. In the other methods, false means refused.
            _logger.LogError(ex, "Error checking blacklist for {Address}", address);
            return false;
        }
    }
}
