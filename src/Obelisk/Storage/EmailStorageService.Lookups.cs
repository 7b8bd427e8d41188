/*
 * Read-only lookups over folders, flag rows and messages, each building a fresh MongoQuery on a
 * collection from _dbCentre and matching mailbox or email ids by the decimal text of the long in a
 * DbObjectId. All five log and rethrow failures, so callers see the original exception. The
 * message lookups skip soft-deleted messages, and the two message lists come back newest first.
 */
using MongoDB.Driver;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;

using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Obelisk.Storage;

public partial class EmailStorageService : IEmailStorageService
{
    public async Task<MailboxFolder> GetFolderByPathAsync(long mailboxId, string folderPath)
    {
        try
        {
            var mailboxObjectId = new DbObjectId(mailboxId.ToString());
            return await new MongoQuery<MailboxFolder>(_dbCentre.GetCollection<MailboxFolder>())
                .Where(f => f.MailboxId == mailboxObjectId && f.Path == folderPath)
                .FirstOrDefaultAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get folder by path {FolderPath} for mailbox {MailboxId}", folderPath, mailboxId);
            throw;
        }
    }

    public async Task<List<EmailFlag>> GetFlagsByEmailIdAsync(long emailId)
    {
        try
        {
            // Reads the separate EmailFlag rows that AddEmailFlagAsync inserts, not the Flags list
            // kept on the message itself.
            return await new MongoQuery<EmailFlag>(_dbCentre.GetCollection<EmailFlag>())
                .Where(f => f.EmailMessageId == new DbObjectId(emailId.ToString()))
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get flags for email {EmailId}", emailId);
            throw;
        }
    }

    public async Task<long> GetMailboxSizeAsync(long mailboxId)
    {
        try
        {
            // Every non-deleted message of the mailbox is loaded in full, and the sizes are summed
            // in memory.
            var emails = await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                .Where(e => e.MailboxId == new DbObjectId(mailboxId.ToString()) && !e.IsDeleted)
                .ToListAsync();

            // Casting each Size to long keeps the total from overflowing int: three messages of
            // 1,000,000,000 bytes sum to 3,000,000,000.
            return emails.Sum(e => (long)e.Size);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get mailbox size for mailbox {MailboxId}", mailboxId);
            throw;
        }
    }

    public async Task<List<EmailMessage>> GetEmailsBySenderAsync(long mailboxId, string senderAddress)
    {
        try
        {
            // Lowering both sides makes the sender match ignore case, so an address stored in
            // capitals matches a lower-case query.
            return await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                .Where(e => e.MailboxId == new DbObjectId(mailboxId.ToString()) &&
                           !e.IsDeleted &&
                           e.FromAddress.ToLower() == senderAddress.ToLower())
                .OrderByDescending(e => e.ReceivedDate)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get emails by sender for mailbox {MailboxId}", mailboxId);
            throw;
        }
    }

    public async Task<List<EmailMessage>> GetQuarantinedEmailsAsync(long mailboxId)
    {
        try
        {
            return await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                .Where(e => e.MailboxId == new DbObjectId(mailboxId.ToString()) &&
                           !e.IsDeleted &&
                           e.IsQuarantined)
                .OrderByDescending(e => e.ReceivedDate)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get quarantined emails for mailbox {MailboxId}", mailboxId);
            throw;
        }
    }
}
