/*
 * Declares an asynchronous contract for SMTP mail: sending, address and relay checks, rate and
 * list lookups, converting a MimeKit MimeMessage into an EmailMessage for a mailbox id, storage,
 * user authentication and mailbox quota. Every member accepts an optional CancellationToken, and
 * all but three return Task<bool>.
 */
using MimeKit;
using TorroZo.Common.Obelisk.Email;

namespace TorroZo.Common.Obelisk.Email;

/// <summary>
/// Interface for SMTP email service operations
/// </summary>
public interface ISmtpService
{
    /// <summary>
    /// Two overloads send either the project's EmailMessage model or a raw MimeKit MimeMessage.
    /// </summary>
    Task<bool> SendEmailAsync(EmailMessage emailMessage, CancellationToken cancellationToken = default);
    Task<bool> SendEmailAsync(MimeMessage mimeMessage, CancellationToken cancellationToken = default);
    Task<bool> ValidateRecipientAsync(string emailAddress, CancellationToken cancellationToken = default);
    Task<bool> ValidateSenderAsync(string emailAddress, CancellationToken cancellationToken = default);
    Task<bool> IsRelayAllowedAsync(string senderAddress, string recipientAddress, CancellationToken cancellationToken = default);
    Task<bool> IsRateLimitedAsync(string clientIp, CancellationToken cancellationToken = default);
    Task<bool> IsBlacklistedAsync(string emailAddress, CancellationToken cancellationToken = default);
    Task<bool> IsWhitelistedAsync(string emailAddress, CancellationToken cancellationToken = default);
    /// <summary>
    /// Builds an EmailMessage from a MimeMessage for the mailbox given by mailboxId.
    /// </summary>
    Task<EmailMessage> CreateEmailMessageAsync(MimeMessage mimeMessage, long mailboxId, CancellationToken cancellationToken = default);
    Task<bool> StoreEmailAsync(EmailMessage emailMessage, CancellationToken cancellationToken = default);
    /// <summary>
    /// Incoming mail is keyed by the sending client's IP, while outgoing mail is keyed by its
    /// mailbox id.
    /// </summary>
    Task<bool> ProcessIncomingEmailAsync(MimeMessage mimeMessage, string clientIp, CancellationToken cancellationToken = default);
    Task<bool> ProcessOutgoingEmailAsync(MimeMessage mimeMessage, long mailboxId, CancellationToken cancellationToken = default);
    Task<bool> AuthenticateUserAsync(string username, string password, CancellationToken cancellationToken = default);
    Task<MailUser> GetUserByCredentialsAsync(string username, string password, CancellationToken cancellationToken = default);
    Task<Mailbox> GetMailboxByEmailAsync(string emailAddress, CancellationToken cancellationToken = default);
    /// <summary>
    /// Message sizes and size changes are passed as int, while mailbox ids are long.
    /// </summary>
    Task<bool> CheckMailboxQuotaAsync(long mailboxId, int messageSize, CancellationToken cancellationToken = default);
    Task<bool> UpdateMailboxUsageAsync(long mailboxId, int sizeChange, CancellationToken cancellationToken = default);
}
