/*
 * Accepts mail for an SMTP front end: MimeKit messages become EmailMessage records, pass rate,
 * blacklist, quota and size checks, and are persisted through the email and attachment storage
 * services and MongoDB collections. Incoming mail flows from ProcessIncomingEmailAsync through
 * IsRateLimitedAsync, IsBlacklistedAsync and a per-recipient mailbox lookup. Then, for each
 * mailbox, it goes through CreateEmailMessageAsync, SendEmailAsync (validate, store, stamp child
 * ids, store attachments, update) and UpdateMailboxUsageAsync. The two rate-limit dictionaries are
 * the only state held between calls, and both are keyed by client IP. Most public methods log
 * exceptions and return false or null instead of throwing; CreateEmailMessageAsync logs and
 * rethrows.
 */
using System.Net;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MimeKit;
using MongoDB.Driver;
using TorroZo.Common.Obelisk.AntiSpam;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Common.Obelisk.Storage;
using TorroZo.Services.Obelisk.Storage;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Services.Obelisk.Security;
using TorroZo.Common;

namespace TorroZo.Services.Obelisk.Email;

/// <summary>
/// Implements the SMTP service contract on top of DbCentre collections plus injected storage and
/// authentication services.
/// </summary>
public class SmtpService : IOEliteService, IDisableAssemblyLoad, TorroZo.Common.Obelisk.Email.ISmtpService
{
    private readonly DbCentre _dbCentre;
    private readonly IEmailStorageService _emailStorage;
    private readonly IAttachmentStorageService _attachmentStorage;
    private readonly IAuthenticationService _authenticationService;
    private readonly MailServerOptions _options;
    private readonly ILogger<SmtpService> _logger;
    /// <summary>
    /// Maps a client IP to the UTC time of its first counted connection in the current window; an
    /// entry older than the window start is dropped along with its count.
    /// </summary>
    private readonly Dictionary<string, DateTime> _rateLimitTracker = new();
    /// <summary>
    /// Number of connections counted for an IP since the time held in _rateLimitTracker; both
    /// dictionaries gain and lose the same keys together.
    /// </summary>
    private readonly Dictionary<string, int> _connectionCounts = new();

    public SmtpService(
        DbCentre dbCentre,
        IEmailStorageService emailStorage,
        IAttachmentStorageService attachmentStorage,
        IAuthenticationService authenticationService,
        IOptions<MailServerOptions> options,
        ILogger<SmtpService> logger)
    {
        _dbCentre = dbCentre;
        _emailStorage = emailStorage;
        _attachmentStorage = attachmentStorage;
        _authenticationService = authenticationService;
        // Options are read once here, and every limit check below uses this snapshot.
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Here "send" means persist. The message is validated, stored, given child ids, has its
    /// attachments stored and is then written again. It returns false on a failed check or any
    /// exception; nothing here removes a record that was already stored before a later step threw.
    /// </summary>
    public async Task<bool> SendEmailAsync(EmailMessage emailMessage, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Sending email message {MessageId}", emailMessage.Id);

            // Validate email
            if (!await ValidateEmailMessageAsync(emailMessage, cancellationToken))
                return false;

            // Store email
            await _emailStorage.StoreEmailAsync(emailMessage, cancellationToken);

            // Recipients and attachments take the id the insert gave
            emailMessage.Recipients?.ForEach(r => r.EmailMessageId = emailMessage.Id);
            emailMessage.Attachments?.ForEach(a => a.EmailMessageId = emailMessage.Id);

            // Process attachments if any
            if (emailMessage.Attachments?.Any() == true)
            {
                // Runs after the ids are stamped, so every attachment handed to storage already
                // carries its parent message id.
                await ProcessAttachmentsAsync(emailMessage, cancellationToken);
            }

            // The second write persists the recipient and attachment ids stamped after the first
            // store.
            await _emailStorage.UpdateEmailAsync(emailMessage, cancellationToken);

            _logger.LogInformation("Email message {MessageId} sent successfully", emailMessage.Id);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send email message {MessageId}", emailMessage.Id);
            return false;
        }
    }

    public async Task<bool> SendEmailAsync(MimeMessage mimeMessage, CancellationToken cancellationToken = default)
    {
        try
        {
            // Mailbox id 0 is used, so the record's MailboxId becomes DbObjectId("0"). A
            // conversion failure rethrown by CreateEmailMessageAsync lands in the catch below.
            var emailMessage = await CreateEmailMessageAsync(mimeMessage, 0, cancellationToken);
            return await SendEmailAsync(emailMessage, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to send MimeMessage");
            return false;
        }
    }

    public async Task<bool> ValidateRecipientAsync(string emailAddress, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!IsValidEmailAddress(emailAddress))
                return false;

            // Check if domain exists
            var domain = emailAddress.Split('@')[1];
            // Uses a host-address lookup rather than an MX query, so a domain that resolves to no
            // address fails even if it accepts mail.
            return await CheckDomainExistsAsync(domain, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to validate recipient {EmailAddress}", emailAddress);
            return false;
        }
    }

    /// <summary>
    /// A sender is valid only if the syntax check passes and an active mailbox stores exactly this
    /// address.
    /// </summary>
    public async Task<bool> ValidateSenderAsync(string emailAddress, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!IsValidEmailAddress(emailAddress))
                return false;

            // Check if sender is authorized
            var mailbox = await GetMailboxByEmailAsync(emailAddress, cancellationToken);
            return mailbox != null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to validate sender {EmailAddress}", emailAddress);
            return false;
        }
    }

    /// <summary>
    /// Relay needs three things: the option is on, the sender has an active mailbox and the
    /// recipient has an active mailbox. With AllowRelay off, no database query is made.
    /// </summary>
    public async Task<bool> IsRelayAllowedAsync(string senderAddress, string recipientAddress,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Check if relay is enabled
            if (!_options.Smtp.AllowRelay)
                return false;

            // Check if sender is authorized
            var senderMailbox = await GetMailboxByEmailAsync(senderAddress, cancellationToken);
            if (senderMailbox == null)
                return false;

            // Check if recipient is valid
            var recipientMailbox = await GetMailboxByEmailAsync(recipientAddress, cancellationToken);
            return recipientMailbox != null; // Allow relay to existing mailboxes
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check relay permission for {Sender} to {Recipient}", senderAddress,
                recipientAddress);
            return false;
        }
    }

    /// <summary>
    /// Fixed window per IP, starting at its first counted connection. Example with
    /// MaxConnectionsPerIp 3 and a 60s window: calls at 0s, 10s and 20s are counted, and a call at
    /// 30s returns true without being counted. A call at 61s finds the entry older than the window
    /// start, removes it and restarts the count at 1. The method contains no await, so it completes
    /// synchronously.
    /// </summary>
    public async Task<bool> IsRateLimitedAsync(string clientIp, CancellationToken cancellationToken = default)
    {
        try
        {
            if (!_options.Security.EnableRateLimiting)
                return false;

            var now = DateTime.UtcNow;
            // RateLimitWindow is subtracted as a duration; any tracked time earlier than the
            // result has expired.
            var windowStart = now - _options.Security.RateLimitWindow;

            // Clean old entries
            var expiredKeys = _rateLimitTracker
                .Where(kvp => kvp.Value < windowStart)
                .ToList();

            // Removing the key from both dictionaries keeps the start time and the count paired,
            // so a fresh window always begins with a zero count.
            foreach (var key in expiredKeys)
            {
                _rateLimitTracker.Remove(key.Key);
                _connectionCounts.Remove(key.Key);
            }

            // Check connection count for IP within its window
            if (_connectionCounts.ContainsKey(clientIp) &&
                _connectionCounts[clientIp] >= _options.Security.MaxConnectionsPerIp)
                return true;

            // Track this connection
            _rateLimitTracker.TryAdd(clientIp, now); // the IP's window starts at its first connection
            // The count grows on every call that is not limited, while TryAdd keeps the earliest
            // start time.
            _connectionCounts[clientIp] = _connectionCounts.GetValueOrDefault(clientIp, 0) + 1;

            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check rate limit for {ClientIp}", clientIp);
            return true; // Err on the side of caution
        }
    }

    /// <summary>
    /// Looks up the first blacklist entry whose address equals the input exactly. Only an active
    /// entry counts. A missing or inactive entry, or a lookup error, yields false, which means not
    /// blacklisted.
    /// </summary>
    public async Task<bool> IsBlacklistedAsync(string emailAddress, CancellationToken cancellationToken = default)
    {
        try
        {
            var blacklistEntry = await new MongoQuery<BlacklistEntry>(_dbCentre
                    .GetCollection<BlacklistEntry>())
                .Where(b => b.EmailAddress == emailAddress)
                .FirstOrDefaultAsync();

            return blacklistEntry is {IsActive: true};
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check blacklist for {EmailAddress}", emailAddress);
            return false;
        }
    }

    /// <summary>
    /// Same lookup as the blacklist check, run against the whitelist collection, with the same
    /// result on missing, inactive or failing lookups.
    /// </summary>
    public async Task<bool> IsWhitelistedAsync(string emailAddress, CancellationToken cancellationToken = default)
    {
        try
        {
            var whitelistEntry = await new MongoQuery<WhitelistEntry>(_dbCentre
                    .GetCollection<WhitelistEntry>())
                .Where(w => w.EmailAddress == emailAddress)
                .FirstOrDefaultAsync();

            return whitelistEntry is {IsActive: true};
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check whitelist for {EmailAddress}", emailAddress);
            return false;
        }
    }

    /// <summary>
    /// Maps MIME headers and parts into an unsaved EmailMessage. Address lists are joined with ';',
    /// so To a@x and b@y give "a@x;b@y" and an empty list gives "". Size is the character length of
    /// the serialized MIME text. CreatedDate takes the Date header's clock time with its offset
    /// dropped. Recipients are listed in To, Cc, Bcc order. Errors are logged and rethrown to the
    /// caller.
    /// </summary>
    public async Task<EmailMessage> CreateEmailMessageAsync(MimeMessage mimeMessage, long mailboxId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var emailMessage = new EmailMessage
            {
                Subject = mimeMessage.Subject ?? string.Empty,
                FromAddress = mimeMessage.From?.Mailboxes.FirstOrDefault()?.Address ?? string.Empty,
                ToAddresses = string.Join(";", mimeMessage.To.Mailboxes.Select(t => t.Address)),
                CcAddresses = string.Join(";", mimeMessage.Cc.Mailboxes.Select(c => c.Address)),
                BccAddresses = string.Join(";", mimeMessage.Bcc.Mailboxes.Select(b => b.Address)),
                BodyText = mimeMessage.TextBody,
                BodyHtml = mimeMessage.HtmlBody,
                IsHtml = !string.IsNullOrEmpty(mimeMessage.HtmlBody),
                MessageId = mimeMessage.MessageId,
                InReplyTo = mimeMessage.InReplyTo,
                References = string.Join(" ", mimeMessage.References ?? new MessageIdList()),
                CreatedDate = mimeMessage.Date.DateTime,
                Size = mimeMessage.ToString().Length,
                MailboxId = new DbObjectId(mailboxId.ToString()),
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            // Add recipients
            var recipients = new List<EmailRecipient>();

            // To recipients
            foreach (var to in mimeMessage.To.Mailboxes)
            {
                recipients.Add(new EmailRecipient
                {
                    EmailAddress = to.Address,
                    RecipientType = RecipientType.To
                });
            }

            // CC recipients
            foreach (var cc in mimeMessage.Cc.Mailboxes)
            {
                recipients.Add(new EmailRecipient
                {
                    EmailAddress = cc.Address,
                    RecipientType = RecipientType.Cc
                });
            }

            // BCC recipients
            foreach (var bcc in mimeMessage.Bcc.Mailboxes)
            {
                recipients.Add(new EmailRecipient
                {
                    EmailAddress = bcc.Address,
                    RecipientType = RecipientType.Bcc
                });
            }

            emailMessage.Recipients = recipients;

            // Add attachments
            var attachments = new List<EmailAttachment>();
            // Only MimePart attachments are decoded; other attachment entities, such as attached
            // messages, are not added to the list.
            foreach (var attachment in mimeMessage.Attachments)
            {
                if (attachment is MimePart mimePart)
                {
                    var content = new MemoryStream();
                    // DecodeTo undoes the transfer encoding, so Size is the decoded byte count. A
                    // part with no content produces a zero-length attachment.
                    mimePart.Content?.DecodeTo(content, cancellationToken);
                    attachments.Add(new EmailAttachment
                    {
                        FileName = mimePart.FileName ?? "attachment",
                        ContentType = mimePart.ContentType.MimeType,
                        Size = (int) content.Length,
                        Content = content.ToArray(),
                        CreatedAt = DateTime.UtcNow
                    });
                }
            }

            emailMessage.Attachments = attachments;

            return emailMessage;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create email message from MimeMessage");
            throw;
        }
    }

    /// <summary>
    /// Success means the storage service returned a non-null stored record.
    /// </summary>
    public async Task<bool> StoreEmailAsync(EmailMessage emailMessage, CancellationToken cancellationToken = default)
    {
        try
        {
            var storedMessage = await _emailStorage.StoreEmailAsync(emailMessage, cancellationToken);
            return storedMessage != null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to store email message {MessageId}", emailMessage.Id);
            return false;
        }
    }

    /// <summary>
    /// The checks run in a set order. The rate limit is checked before any database work, and the
    /// blacklist only when a From address exists. Every recipient is resolved before anything is
    /// stored, so a single unknown recipient rejects the whole message with nothing saved. An
    /// address listed twice, such as in To and Cc, yields two stored copies.
    /// </summary>
    public async Task<bool> ProcessIncomingEmailAsync(MimeMessage mimeMessage, string clientIp,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Processing incoming email from {ClientIp}", clientIp);

            // Check rate limiting
            if (await IsRateLimitedAsync(clientIp, cancellationToken))
            {
                _logger.LogWarning("Rate limit exceeded for {ClientIp}", clientIp);
                return false;
            }

            // Check if sender is blacklisted
            var fromAddress = mimeMessage.From?.Mailboxes.FirstOrDefault()?.Address;
            if (!string.IsNullOrEmpty(fromAddress) && await IsBlacklistedAsync(fromAddress, cancellationToken))
            {
                _logger.LogWarning("Email from blacklisted address {FromAddress}", fromAddress);
                return false;
            }

            // Check recipients: each must be valid and have a local mailbox
            var mailboxes = new List<Mailbox>();
            foreach (var recipient in mimeMessage.To.Mailboxes.Concat(mimeMessage.Cc.Mailboxes).Concat(mimeMessage.Bcc.Mailboxes))
            {
                var mailbox = await ValidateRecipientAsync(recipient.Address, cancellationToken)
                    ? await GetMailboxByEmailAsync(recipient.Address, cancellationToken)
                    : null;
                if (mailbox == null)
                {
                    _logger.LogWarning("Invalid recipient address {RecipientAddress}", recipient.Address);
                    return false;
                }

                mailboxes.Add(mailbox);
            }

            // Store one copy in the INBOX of each recipient's mailbox
            foreach (var mailbox in mailboxes)
            {
                // The mailbox Id text must parse as a long. Otherwise the FormatException reaches
                // the outer catch and the method returns false.
                var mailboxId = long.Parse(mailbox.Id.ToString());
                // A fresh EmailMessage is built for each mailbox, so each copy gets its own
                // recipient and attachment objects and its own stored id.
                var emailMessage = await CreateEmailMessageAsync(mimeMessage, mailboxId, cancellationToken);
                // FolderId stays null when the mailbox has no folder whose Path is exactly
                // "INBOX".
                emailMessage.FolderId = (await new MongoQuery<MailboxFolder>(_dbCentre.GetCollection<MailboxFolder>())
                    .Where(f => f.MailboxId == mailbox.Id && f.Path == "INBOX")
                    .FirstOrDefaultAsync())?.Id;

                // A failure here returns false at once, but copies already stored for earlier
                // mailboxes remain.
                if (!await SendEmailAsync(emailMessage, cancellationToken))
                    return false;
                // Usage grows by the copy's Size only after it was stored; the result of the usage
                // update is not checked.
                await UpdateMailboxUsageAsync(mailboxId, emailMessage.Size, cancellationToken);
            }

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to process incoming email from {ClientIp}", clientIp);
            return false;
        }
    }

    /// <summary>
    /// The quota is checked against the serialized MIME length, and the record is then stored
    /// through StoreEmailAsync. The size and recipient limits and the attachment step in
    /// SendEmailAsync are not applied on this path.
    /// </summary>
    public async Task<bool> ProcessOutgoingEmailAsync(MimeMessage mimeMessage, long mailboxId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Processing outgoing email for mailbox {MailboxId}", mailboxId);

            // Check mailbox quota
            if (!await CheckMailboxQuotaAsync(mailboxId, mimeMessage.ToString().Length, cancellationToken))
            {
                _logger.LogWarning("Mailbox quota exceeded for mailbox {MailboxId}", mailboxId);
                return false;
            }

            // Create email message
            var emailMessage = await CreateEmailMessageAsync(mimeMessage, mailboxId, cancellationToken);

            // Store email
            return await StoreEmailAsync(emailMessage, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to process outgoing email for mailbox {MailboxId}", mailboxId);
            return false;
        }
    }

    /// <summary>
    /// Passes the fixed strings "SMTP" and "unknown" to the authentication service along with the
    /// credentials; only IsSuccessful decides the result.
    /// </summary>
    public async Task<bool> AuthenticateUserAsync(string username, string password,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _authenticationService.AuthenticateAsync(username, password, "SMTP", "unknown",
                cancellationToken);
            if (result.IsSuccessful)
            {
                _logger.LogInformation("SMTP authentication successful for user {Username}", username);
                return true;
            }

            _logger.LogWarning("SMTP authentication failed for user {Username}: {ErrorMessage}", username,
                result.ErrorMessage);
            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to authenticate user {Username}", username);
            return false;
        }
    }

    /// <summary>
    /// Makes the same authentication call and returns the authenticated user only on success;
    /// otherwise it returns null.
    /// </summary>
    public async Task<MailUser?> GetUserByCredentialsAsync(string username, string password,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _authenticationService.AuthenticateAsync(username, password, "SMTP", "unknown",
                cancellationToken);
            return result.IsSuccessful ? result.User : null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get user by credentials for {Username}", username);
            return null;
        }
    }

    /// <summary>
    /// Not async: the query's task is returned directly. The catch only sees exceptions thrown
    /// while the query is being built, and a task that later faults surfaces at the caller's await.
    /// Only active mailboxes match.
    /// </summary>
    public Task<Mailbox?> GetMailboxByEmailAsync(string emailAddress,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return _dbCentre.Mailboxes
                .Where(m => m.EmailAddress == emailAddress && m.IsActive)
                .FirstOrDefaultAsync()!;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get mailbox by email {EmailAddress}", emailAddress);
            return Task.FromResult<Mailbox?>(null);
        }
    }

    /// <summary>
    /// Usage is the sum of Size over stored messages with this MailboxId, not the mailbox's
    /// UsedSize field. Example with quota 1000: stored sizes 600 and 300 plus a new 150 make 1050
    /// and return false, while a new 100 makes exactly 1000 and is allowed. A missing mailbox
    /// returns false.
    /// </summary>
    public async Task<bool> CheckMailboxQuotaAsync(long mailboxId, int messageSize,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var mailbox = await _dbCentre.Mailboxes
                .Where(m => m.Id.ToString() == mailboxId.ToString())
                .FirstOrDefaultAsync();

            if (mailbox == null)
                return false;

            // Get current mailbox usage
            var currentUsage = await _dbCentre.ObeliskEmailMessages
                .Where(e => e.MailboxId.ToString() == mailboxId.ToString())
                .SumAsync(e => e.Size);

            return (currentUsage + messageSize) <= mailbox.QuotaSize;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check mailbox quota for {MailboxId}", mailboxId);
            return false;
        }
    }

    /// <summary>
    /// Adds sizeChange to the mailbox's UsedSize, so a negative value shrinks it. The value is
    /// computed in memory and then written back. It returns false when no mailbox matches the id.
    /// </summary>
    public async Task<bool> UpdateMailboxUsageAsync(long mailboxId, int sizeChange,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var mailbox = await _dbCentre.Mailboxes
                .Where(m => m.Id.ToString() == mailboxId.ToString())
                .FirstOrDefaultAsync();

            if (mailbox == null)
                return false;

            mailbox.UsedSize += sizeChange;
            mailbox.UpdatedAt = DateTime.UtcNow;

            var filter = Builders<Mailbox>.Filter.Eq(si => si.Id, mailbox.Id);
            var update = Builders<Mailbox>.Update
                .Set(si => si.UsedSize, mailbox.UsedSize)
                .Set(si => si.UpdatedAt, DateTime.UtcNow);
            // Only UsedSize and UpdatedAt are set, matched by the mailbox Id, so other fields
            // loaded above are not rewritten.
            await _dbCentre.GetCollection<Mailbox>().UpdateOneAsync(filter, update, cancellationToken: cancellationToken);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update mailbox usage for {MailboxId}", mailboxId);
            return false;
        }
    }

    /// <summary>
    /// Both limits reject only values strictly above the maximum. With MaxRecipients 50, 50
    /// recipients pass and 51 fail. Null Recipients count as 0. The method contains no await.
    /// </summary>
    private async Task<bool> ValidateEmailMessageAsync(EmailMessage emailMessage, CancellationToken cancellationToken)
    {
        // Check message size
        if (emailMessage.Size > _options.Smtp.MaxMessageSize)
        {
            _logger.LogWarning("Email message size {Size} exceeds maximum {MaxSize}", emailMessage.Size,
                _options.Smtp.MaxMessageSize);
            return false;
        }

        // Check recipient count
        var recipientCount = emailMessage.Recipients?.Count ?? 0;
        if (recipientCount > _options.Smtp.MaxRecipients)
        {
            _logger.LogWarning("Email recipient count {Count} exceeds maximum {MaxCount}", recipientCount,
                _options.Smtp.MaxRecipients);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Each attachment is stored from its in-memory bytes, with null Content sent as an empty
    /// stream. A failure is logged and the loop moves on, so a send can succeed with some
    /// attachments unstored.
    /// </summary>
    private async Task ProcessAttachmentsAsync(EmailMessage emailMessage, CancellationToken cancellationToken)
    {
        if (emailMessage.Attachments == null)
            return;

        foreach (var attachment in emailMessage.Attachments)
        {
            try
            {
                await _attachmentStorage.StoreAttachmentAsync(attachment, new MemoryStream(attachment.Content ?? []), cancellationToken);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to process attachment {AttachmentId}", attachment.Id);
            }
        }
    }

    private bool IsValidEmailAddress(string emailAddress)
    {
        try
        {
            var mailAddress = new System.Net.Mail.MailAddress(emailAddress);
            return mailAddress.Address == emailAddress;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Any lookup failure, such as an unknown host or a network error, returns false, the same
    /// result as a domain with no addresses.
    /// </summary>
    private async Task<bool> CheckDomainExistsAsync(string domain, CancellationToken cancellationToken)
    {
        try
        {
            var hostEntry = await Dns.GetHostEntryAsync(domain);
            return hostEntry.AddressList.Length > 0;
        }
        catch
        {
            return false;
        }
    }
}
