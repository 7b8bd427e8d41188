/*
 * Reads and changes stored email messages, their flags and mailbox quota data, each call building
 * its own MongoQuery over a collection taken from _dbCentre. Look-ups by numeric id turn the long
 * into its decimal string to form a DbObjectId. The two message getters log and rethrow failures.
 * The flag, delete, cleanup and quota methods log failures and return false instead, so false can
 * mean either "not found" or "failed". DeleteOldEmailsAsync and CheckQuotaExceededAsync rely on
 * GetEmailsForCleanupAsync and GetMailboxSizeAsync from the rest of the class.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Restme.MongoDb;
using System.Linq.Expressions;
using MongoDB.Driver;

namespace TorroZo.Services.Obelisk.Storage;

public partial class EmailStorageService : IEmailStorageService
{
    // ============ EMAIL MESSAGE OPERATIONS ============

    public async Task<EmailMessage?> GetEmailMessageAsync(
        long emailId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The numeric id becomes its decimal text for the DbObjectId, so 42 is passed as "42".
            var objectId = new DbObjectId(emailId.ToString());
            var emailQuery = new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>());

            // Soft-deleted messages are filtered out, so a deleted id returns null just like an
            // unknown one.
            var email = await emailQuery
                .Query(e => e.Id == objectId && !e.IsDeleted)
                .FirstOrDefaultAsync();

            return email;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get email {EmailId}", emailId);
            // Rethrowing after logging lets the caller see the original exception with its stack
            // trace intact.
            throw;
        }
    }

    public async Task<EmailMessage?> GetEmailMessageByMessageIdAsync(
        string messageId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var emailQuery = new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>());

            // Matches on the MessageId string; if several live messages share it, only the first
            // one found is returned.
            var email = await emailQuery
                .Where(e => e.MessageId == messageId && !e.IsDeleted)
                .FirstOrDefaultAsync();

            return email;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get email by message ID {MessageId}", messageId);
            throw;
        }
    }

    public async Task<bool> MarkEmailAsDeletedAsync(
        long emailId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var emailQuery = new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>());

            // This lookup does not exclude IsDeleted, so calling it again on an already deleted
            // message still returns true.
            var email = await emailQuery
                .Where(e => e.Id == new DbObjectId(emailId.ToString()))
                .FirstOrDefaultAsync();

            if (email == null) return false;

            email.IsDeleted = true;
            email.ModifiedDate = DateTime.UtcNow;
            email.UpdatedAt = email.ModifiedDate;
            await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>()).Where(e => e.Id == email.Id).UpdateOneAsync(email);
            
            _logger.LogInformation("Deleted email message {EmailId}", emailId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete email {EmailId}", emailId);
            // Any exception becomes false, the same result as a missing message.
            return false;
        }
    }

    // ============ EMAIL FLAG OPERATIONS ============

    public async Task<bool> AddEmailFlagAsync(
        long emailId,
        string flag,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var flagQuery = new MongoQuery<EmailFlag>(_dbCentre.GetCollection<EmailFlag>());

            // A duplicate is a flag row with the same message id and the same flag text.
            var existing = await flagQuery
                .Where(f =>
                    f.EmailMessageId == new DbObjectId(emailId.ToString()) &&
                    f.Flag == flag)
                .FirstOrDefaultAsync();

            // An existing flag counts as success, so adding the same flag twice leaves one row and
            // returns true both times.
            if (existing != null) return true;

            var emailFlag = new EmailFlag
            {
                EmailMessageId = new DbObjectId(emailId.ToString()),
                Flag = flag,
                CreatedAt = DateTime.UtcNow,
                EmailId = emailId, FlagName = flag, FlaggedDate = DateTime.UtcNow // the same flag under the base file's names
            };

            await new MongoQuery<EmailFlag>(
                    _dbCentre.GetCollection<EmailFlag>())
                .InsertOneAsync(emailFlag);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add flag {Flag} to email {EmailId}", flag, emailId);
            return false;
        }
    }

    // ============ EMAIL MANAGEMENT OPERATIONS ============

    public async Task<bool> DeleteOldEmailsAsync(
        DateTime cutoffDate,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The candidates older than cutoffDate come from GetEmailsForCleanupAsync; its Count
            // is logged below.
            var emailsToDelete = await GetEmailsForCleanupAsync(cutoffDate, cancellationToken);

            if (emailsToDelete.Any())
            {
                // Each id is deleted by a separate DeleteOneAsync. If one fails partway through,
                // the earlier deletions remain and the method returns false.
                var emailIds = emailsToDelete.Select(e => e.Id).ToList();

                foreach (var emailId in emailIds)
                {
                    await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                        .Where(e => e.Id == emailId)
                        .DeleteOneAsync();
                }
            }

            // An empty candidate set still logs a count of 0 and returns true.
            _logger.LogInformation("Cleaned up {Count} old emails", emailsToDelete.Count);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to cleanup old emails");
            return false;
        }
    }

    public async Task<bool> CheckQuotaExceededAsync(
        long mailboxId,
        int additionalSize = 0,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var mailboxQuery = new MongoQuery<Mailbox>(_dbCentre.GetCollection<Mailbox>());

            var mailbox = await mailboxQuery
                .Where(m => m.Id == new DbObjectId(mailboxId.ToString()))
                .FirstOrDefaultAsync();

            // An unknown mailbox returns false.
            if (mailbox == null) return false;

            var currentSize = await GetMailboxSizeAsync(mailboxId, cancellationToken);
            // True means the quota is exceeded. For example, 900 used plus an additionalSize of
            // 101 against a MaxMailboxSize of 1000 gives true, while 100 still fits and gives false.
            return (currentSize + additionalSize) > mailbox.MaxMailboxSize;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check quota for mailbox {MailboxId}", mailboxId);
            // Failures also return false, the same as a mailbox that still fits or is missing.
            return false;
        }
    }
}
