/*
 * Changes stored messages and flag rows and searches a mailbox's messages, each step building a
 * fresh MongoQuery over a _dbCentre collection. The move, update and flag-removal methods log
 * failures and return false, while the search logs and rethrows. Both message writes set
 * ModifiedDate to the current UTC time, copy it into UpdatedAt, then write the whole object back
 * through UpdateOneAsync, filtered by its Id.
 */
using Microsoft.Extensions.Logging;
using MongoDB.Driver;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Services.Obelisk.Storage;

public partial class EmailStorageService : IEmailStorageService
{
    public async Task<bool> MoveEmailToFolderAsync(long emailId, long folderId)
    {
        try
        {
            // This lookup does not exclude IsDeleted, so a soft-deleted message can still be
            // moved.
            var emailMessage = await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                .Where(e => e.Id == new DbObjectId(emailId.ToString()))
                .FirstOrDefaultAsync();

            if (emailMessage == null) return false;

            emailMessage.FolderId = new DbObjectId(folderId.ToString());
            emailMessage.ModifiedDate = DateTime.UtcNow;
            emailMessage.UpdatedAt = emailMessage.ModifiedDate;
            await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>()).Where(e => e.Id == emailMessage.Id).UpdateOneAsync(emailMessage);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to move email {EmailId} to folder {FolderId}", emailId, folderId);
            return false;
        }
    }

    public async Task<bool> UpdateEmailAsync(EmailMessage emailMessage)
    {
        try
        {
            // The caller's object gets the new timestamps before the write, so they stay on it
            // even if the update then throws.
            emailMessage.ModifiedDate = DateTime.UtcNow;
            emailMessage.UpdatedAt = emailMessage.ModifiedDate;
            await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>()).Where(e => e.Id == emailMessage.Id).UpdateOneAsync(emailMessage);

            _logger.LogInformation("Updated email message {EmailId}", emailMessage.Id);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update email {EmailId}", emailMessage.Id);
            return false;
        }
    }

    public async Task<bool> RemoveEmailFlagAsync(long emailId, string flag)
    {
        try
        {
            var emailFlag = await new MongoQuery<EmailFlag>(_dbCentre.GetCollection<EmailFlag>())
                .Where(f => f.EmailMessageId == new DbObjectId(emailId.ToString()) && f.Flag == flag)
                .FirstOrDefaultAsync();

            // A flag that is not there counts as removed, so removing it twice returns true both
            // times, matching AddEmailFlagAsync's treatment of an existing flag.
            if (emailFlag == null) return true;

            // The delete targets the found row's Id, so only one row goes even if several rows
            // matched.
            await new MongoQuery<EmailFlag>(_dbCentre.GetCollection<EmailFlag>())
                .Where(f => f.Id == emailFlag.Id)
                .DeleteOneAsync();

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove flag {Flag} from email {EmailId}", flag, emailId);
            return false;
        }
    }

    public async Task<List<EmailMessage>> SearchEmailsAsync(long mailboxId, string searchQuery)
    {
        try
        {
            // The query is lowered once here, and each field is lowered inside the filter, so
            // "Invoice" finds "INVOICE" in any searched field.
            var query = searchQuery.ToLowerInvariant();

            // Subject, FromName and both bodies are null-checked before lowering, and the result
            // is at most the 100 newest matches by ReceivedDate.
            var results = await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                .Where(e => e.MailboxId == new DbObjectId(mailboxId.ToString()) 
                    && !e.IsDeleted
                    && (e.Subject != null && e.Subject.ToLower().Contains(query)
                        || e.FromAddress.ToLower().Contains(query)
                        || (e.FromName != null && e.FromName.ToLower().Contains(query))
                        || (e.BodyText != null && e.BodyText.ToLower().Contains(query))
                        || (e.BodyHtml != null && e.BodyHtml.ToLower().Contains(query))))
                .OrderByDescending(e => e.ReceivedDate)
                .Take(100)
                .ToListAsync();

            return results;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to search emails for mailbox {MailboxId} with query {Query}", mailboxId, searchQuery);
            throw;
        }
    }
}
