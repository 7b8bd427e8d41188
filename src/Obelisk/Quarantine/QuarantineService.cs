/*
 * Lets a user list, fetch, release and delete their quarantined messages, and places an email into
 * quarantine with an expiry date. Each method turns its long ids into strings for the repository
 * and catches every exception so it can log it. The list method then rethrows the exception, while
 * the others return null or false, so a failure looks like a negative result. The retention period
 * comes from the anti-spam options, which are read once in the constructor.
 */
using MongoDB.Bson;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Common.Obelisk.Quarantine;
using TorroZo.Data.Repositories.Obelisk.Quarantine;

namespace TorroZo.Services.Obelisk.Quarantine;

/// <summary>
/// Quarantine service implementation
/// </summary>
public class QuarantineService : IOEliteService
{
    private readonly QuarantineRepository _quarantineRepository;
    private readonly AntiSpamOptions _options;
    private readonly ILogger<QuarantineService> _logger;

    public QuarantineService(
        QuarantineRepository quarantineRepository,
        IOptions<AntiSpamOptions> options,
        ILogger<QuarantineService> logger)
    {
        _quarantineRepository = quarantineRepository;
        // The options value is read once here, and every quarantine call uses this snapshot.
        _options = options.Value;
        _logger = logger;
    }

    public async Task<List<QuarantineMessage>> GetQuarantinedMessagesAsync(
        long userId,
        int offset = 0,
        int limit = 50,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var messages = await _quarantineRepository.GetByUserIdAsync(userId.ToString(), cancellationToken);
            // Paging happens in memory after all of the user's messages are loaded. For example,
            // offset 50 with limit 50 returns items 51 to 100, and an offset past the end gives an
            // empty list.
            return messages.Skip(offset).Take(limit).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting quarantined messages for user {UserId}", userId);
            // Unlike the other methods, this one passes the error on to its caller after logging
            // it.
            throw;
        }
    }

    public async Task<QuarantineMessage?> GetQuarantinedMessageAsync(
        long messageId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            return await _quarantineRepository.GetByIdAsync(messageId.ToString(), cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting quarantined message {MessageId}", messageId);
            // The caller cannot tell a repository failure from a message that does not exist.
            return null;
        }
    }

    public async Task<bool> ReleaseMessageAsync(
        long messageId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var item = await _quarantineRepository.GetByIdAsync(messageId.ToString(), cancellationToken);
            // The release is refused if the message is missing, belongs to another user or is no
            // longer active. The user ids are compared as strings on both sides.
            if (item == null || item.UserId.ToString() != userId.ToString() || !item.IsActive)
            {
                return false;
            }

            // The repository's result is returned as it is, and it is logged only when it reports
            // success.
            var success = await _quarantineRepository.ReleaseAsync(messageId.ToString(), cancellationToken);

            if (success)
            {
                _logger.LogInformation("Released quarantined message {MessageId} for user {UserId}", messageId, userId);
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error releasing quarantined message {MessageId} for user {UserId}", messageId, userId);
            return false;
        }
    }

    public async Task<bool> DeleteQuarantinedMessageAsync(
        long messageId,
        long userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var item = await _quarantineRepository.GetByIdAsync(messageId.ToString(), cancellationToken);
            // Unlike release, this does not check IsActive, so the owner can still delete a record
            // that was already released.
            if (item == null || item.UserId.ToString() != userId.ToString())
            {
                return false;
            }

            // The delete call's result is not checked, so true is returned once the call finishes
            // without throwing.
            await _quarantineRepository.DeleteAsync(messageId.ToString(), cancellationToken);

            _logger.LogInformation("Deleted quarantined message {MessageId} for user {UserId}", messageId, userId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting quarantined message {MessageId} for user {UserId}", messageId, userId);
            return false;
        }
    }

    public async Task<bool> QuarantineMessageAsync(
        EmailMessage emailMessage,
        string reason,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The owner is looked up from the mailbox while the record is built, and a failed
            // lookup ends in the catch and returns false.
            var quarantineMessage = new QuarantineMessage
            {
                EmailMessageId = emailMessage.Id,
                UserId = await _quarantineRepository.GetMailboxUserIdAsync(emailMessage.MailboxId, cancellationToken),
                Reason = reason,
                QuarantinedAt = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.Add(_options.Quarantine?.RetentionPeriod ?? TimeSpan.FromDays(30)),
                IsActive = true,
                EmailSubject = emailMessage.Subject,
                EmailFromAddress = emailMessage.FromAddress
            };

            await _quarantineRepository.CreateAsync(quarantineMessage, cancellationToken);

            // The log uses emailMessage.MessageId, while the stored record keeps emailMessage.Id.
            _logger.LogInformation(
                "Quarantined message {MessageId} for reason: {Reason}",
                emailMessage.MessageId, reason);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error quarantining message {MessageId}", emailMessage.MessageId);
            return false;
        }
    }
}
