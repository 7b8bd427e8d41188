/*
 * Implements both the local and the Common ISmtpService interfaces with one class whose methods
 * mostly log, await a short Task.Delay and return fixed answers. The only real work is
 * persistence. The EmailMessage, plain-text and attachment SendEmailAsync overloads all end in
 * SendEmailAsync(EmailMessage), which hands the message to IEmailStorageService instead of
 * transmitting it, and StoreEmailAsync does the same directly. Relay and authentication checks
 * depend on GetMailboxByEmailAsync and GetUserByCredentialsAsync, which return null, so both
 * return false whenever they complete. The mail server options supply the default sender and the
 * details reported by GetConnectionInfoAsync.
 */
using MimeKit;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Data.Repositories;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Common.Obelisk.Storage;
using TorroZo.Services.Obelisk.Storage;

namespace TorroZo.Services.Obelisk.Email;

/// <summary>
/// Stateless SMTP service implementation without MailKit dependencies
/// </summary>
public class StatelessSmtpService : ISmtpService, TorroZo.Common.Obelisk.Email.ISmtpService
{
    private readonly DbCentre _dbCentre;
    /// <summary>
    /// This is the only persistence path: SendEmailAsync(EmailMessage) and StoreEmailAsync both
    /// hand messages to it.
    /// </summary>
    private readonly IEmailStorageService _emailStorage;
    /// <summary>
    /// options.Value is read once here; its Smtp section supplies the default sender and the host,
    /// port, SSL flag and username reported as connection info.
    /// </summary>
    private readonly MailServerOptions _options;
    private readonly ILogger<StatelessSmtpService> _logger;

    public StatelessSmtpService(
        DbCentre dbCentre,
        IEmailStorageService emailStorage,
        IOptions<MailServerOptions> options,
        ILogger<StatelessSmtpService> logger)
    {
        _dbCentre = dbCentre;
        _emailStorage = emailStorage;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// The other send overloads taking EmailMessage or plain text end here. The message is stored,
    /// not sent, and any exception from storage or cancellation becomes false.
    /// </summary>
    public async Task<bool> SendEmailAsync(EmailMessage email, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Stub: Sending email from {From} to {To}", email.FromAddress, email.ToAddresses);
            await _emailStorage.StoreEmailAsync(email, cancellationToken);
            // The delay observes the token after storing, so a cancellation at this point returns
            // false even though the email was already saved.
            await Task.Delay(10, cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send email");
            return false;
        }
    }

    /// <summary>
    /// Builds a minimal EmailMessage. The to value is kept as one string in ToAddresses and is not
    /// split, and a null fromAddress falls back to Smtp.DefaultFromAddress. For example, ("a@x",
    /// "Hi", "Body") is stored as a message from the configured default sender.
    /// </summary>
    public async Task<bool> SendEmailAsync(string to, string subject, string body, string? fromAddress = null, CancellationToken cancellationToken = default)
    {
        try
        {
            var email = new EmailMessage
            {
                ToAddresses = to,
                Subject = subject,
                BodyText = body,
                FromAddress = fromAddress ?? _options.Smtp.DefaultFromAddress,
                ReceivedDate = DateTime.UtcNow
            };
            // The inner overload catches its own errors, so this catch only sees failures while
            // building the message, such as a null Smtp section in the options.
            return await SendEmailAsync(email, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send simple email");
            return false;
        }
    }

    public async Task<bool> SendEmailWithAttachmentsAsync(EmailMessage email, IEnumerable<TorroZo.Common.Obelisk.Email.EmailAttachment> attachments, CancellationToken cancellationToken = default)
    {
        try
        {
            // The sequence is enumerated twice, by Count() and ToList(), and the result replaces
            // the caller's email.Attachments. A null sequence throws here and is reported as
            // false.
            _logger.LogInformation("Stub: Sending email with {Count} attachments", attachments.Count());
            email.Attachments = attachments.ToList();
            return await SendEmailAsync(email, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send email with attachments");
            return false;
        }
    }

    public async Task<bool> ValidateEmailAddressAsync(string emailAddress, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Stub: Validating email address {EmailAddress}", emailAddress);
            await Task.Delay(1, cancellationToken);
            // The check only asks for a non-empty string containing '@': "@" passes, while
            // "user.example" fails.
            return !string.IsNullOrEmpty(emailAddress) && emailAddress.Contains('@');
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to validate email address {EmailAddress}", emailAddress);
            return false;
        }
    }

    public async Task<SmtpConnectionInfo> GetConnectionInfoAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            await Task.Delay(1, cancellationToken);
            return new TorroZo.Common.Obelisk.Email.SmtpConnectionInfo
            {
                Host = _options.Smtp.Host,
                Port = _options.Smtp.Port,
                UseSsl = _options.Smtp.UseSsl,
                IsAuthenticated = true,
                Username = _options.Smtp.Username
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get connection info");
            // On error a default-constructed SmtpConnectionInfo is returned instead of null.
            return new SmtpConnectionInfo();
        }
    }

    public async Task<bool> TestConnectionAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Stub: Testing SMTP connection");
            await Task.Delay(1, cancellationToken);
            // Reports success without contacting the configured host.
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to test connection");
            return false;
        }
    }

    /// <summary>
    /// This method and the ones below it have no try/catch, except StoreEmailAsync, so a cancelled
    /// token makes Task.Delay throw to the caller. This MimeMessage overload returns true without
    /// storing anything, unlike the EmailMessage overload.
    /// </summary>
    public async Task<bool> SendEmailAsync(MimeMessage mimeMessage, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stub: Sending MimeMessage");
        await Task.Delay(1, cancellationToken);
        return true;
    }

    public async Task<bool> ValidateRecipientAsync(string emailAddress, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stub: Validating recipient {EmailAddress}", emailAddress);
        await Task.Delay(1, cancellationToken);
        // Same '@' rule as ValidateEmailAddressAsync, but exceptions propagate instead of becoming
        // false.
        return !string.IsNullOrEmpty(emailAddress) && emailAddress.Contains('@');
    }

    public async Task<bool> ValidateSenderAsync(string emailAddress, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stub: Validating sender {EmailAddress}", emailAddress);
        await Task.Delay(1, cancellationToken);
        return !string.IsNullOrEmpty(emailAddress) && emailAddress.Contains('@');
    }

    public async Task<bool> IsRelayAllowedAsync(string senderAddress, string recipientAddress, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stub: Checking relay for {Sender} to {Recipient}", senderAddress, recipientAddress);
        await Task.Delay(1, cancellationToken);
        // GetMailboxByEmailAsync returns null, so relay is refused for every recipient; the sender
        // address is only logged.
        return await GetMailboxByEmailAsync(recipientAddress, cancellationToken) != null;
    }

    public async Task<bool> IsRateLimitedAsync(string clientIp, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stub: Checking rate limit for {ClientIp}", clientIp);
        await Task.Delay(1, cancellationToken);
        // No client IP is ever reported as rate limited.
        return false;
    }

    public async Task<bool> IsBlacklistedAsync(string emailAddress, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stub: Checking blacklist for {EmailAddress}", emailAddress);
        await Task.Delay(1, cancellationToken);
        // Every address is treated as not blacklisted.
        return false;
    }

    public async Task<bool> IsWhitelistedAsync(string emailAddress, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stub: Checking whitelist for {EmailAddress}", emailAddress);
        await Task.Delay(1, cancellationToken);
        // Every address is also treated as not whitelisted, so whitelisting never applies.
        return false;
    }

    public async Task<EmailMessage> CreateEmailMessageAsync(MimeMessage mimeMessage, long mailboxId, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stub: Creating EmailMessage from MimeMessage for mailbox {MailboxId}", mailboxId);
        await Task.Delay(1, cancellationToken);
        // The MimeKit MessageId is null when the header is absent, and a new GUID string is used
        // then. From and To are rendered through ToString into single strings. The mailbox id
        // becomes its decimal text, so 42 gives "42". ReceivedDate records the time of conversion,
        // not the message's own date.
        return new EmailMessage
        {
            MessageId = mimeMessage.MessageId ?? Guid.NewGuid().ToString(),
            Subject = mimeMessage.Subject,
            FromAddress = mimeMessage.From.ToString(),
            ToAddresses = mimeMessage.To.ToString(),
            BodyText = mimeMessage.TextBody,
            BodyHtml = mimeMessage.HtmlBody,
            ReceivedDate = DateTime.UtcNow,
            MailboxId = new DbObjectId(mailboxId.ToString())
        };
    }

    public async Task<bool> StoreEmailAsync(EmailMessage emailMessage, CancellationToken cancellationToken = default)
    {
        try
        {
            // No delay follows the store call, so the result depends only on whether storage
            // throws.
            await _emailStorage.StoreEmailAsync(emailMessage, cancellationToken);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to store email");
            return false;
        }
    }

    public async Task<bool> ProcessIncomingEmailAsync(MimeMessage mimeMessage, string clientIp, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stub: Processing incoming email from {ClientIp}", clientIp);
        await Task.Delay(1, cancellationToken);
        // Returns true without reading the message or storing it.
        return true;
    }

    public async Task<bool> ProcessOutgoingEmailAsync(MimeMessage mimeMessage, long mailboxId, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stub: Processing outgoing email for mailbox {MailboxId}", mailboxId);
        await Task.Delay(1, cancellationToken);
        // Returns true without sending or storing the message.
        return true;
    }

    public async Task<bool> AuthenticateUserAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stub: Authenticating user {Username}", username);
        await Task.Delay(1, cancellationToken);
        // The && short-circuits, so an empty username or password skips the lookup. Otherwise the
        // lookup returns null, so the result is false for every input.
        return !string.IsNullOrEmpty(username) && !string.IsNullOrEmpty(password)
            && await GetUserByCredentialsAsync(username, password, cancellationToken) != null;
    }

    public async Task<MailUser?> GetUserByCredentialsAsync(string username, string password, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stub: Getting user by credentials {Username}", username);
        await Task.Delay(1, cancellationToken);
        // Returns null for every username, so no credentials are ever matched.
        return null;
    }

    public async Task<Mailbox?> GetMailboxByEmailAsync(string emailAddress, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stub: Getting mailbox for {EmailAddress}", emailAddress);
        await Task.Delay(1, cancellationToken);
        return null;
    }

    public async Task<bool> CheckMailboxQuotaAsync(long mailboxId, int messageSize, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stub: Checking quota for mailbox {MailboxId}", mailboxId);
        await Task.Delay(1, cancellationToken);
        // messageSize is ignored, so every quota check passes.
        return true;
    }

    public async Task<bool> UpdateMailboxUsageAsync(long mailboxId, int sizeChange, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stub: Updating usage for mailbox {MailboxId}", mailboxId);
        await Task.Delay(1, cancellationToken);
        // Reports success without recording sizeChange anywhere.
        return true;
    }
}
