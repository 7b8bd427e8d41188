/*
 * Read queries over the stored messages of one mailbox, built with MongoQuery on the EmailMessage
 * collection. Each query keeps only messages that belong to the given mailbox and are not flagged
 * deleted, and returns them newest first by ReceivedDate. The numeric mailbox and folder ids are
 * turned into a DbObjectId from their decimal strings. Failures are logged with the mailbox id and
 * rethrown, so callers still receive the original exception.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Services.Obelisk.Storage;

public partial class EmailStorageService : IEmailStorageService
{
    public async Task<List<EmailMessage>> GetEmailsAsync(
        long mailboxId,
        long? folderId = null,
        int offset = 0,
        int limit = 50)
    {
        try
        {
            var query = new MongoQuery<EmailMessage>(this._dbCentre.GetCollection<EmailMessage>())
                .Where(e => e.MailboxId == new DbObjectId(mailboxId.ToString()) && !e.IsDeleted);

            // Without a folder id, the page spans every folder of the mailbox.
            if (folderId.HasValue)
            {
                query = query.Where(e => e.FolderId == new DbObjectId(folderId.Value.ToString()));
            }

            // Paging comes after sorting: offset 50 with limit 50 returns the 51st to 100th newest
            // messages.
            return await query
                .OrderByDescending(e => e.ReceivedDate)
                .Skip(offset)
                .Take(limit)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Failed to get emails for mailbox {MailboxId}, folder {FolderId}",
                mailboxId, folderId);
            throw;
        }
    }

    public async Task<List<EmailMessage>> GetEmailsByDateRangeAsync(
        long mailboxId,
        DateTime startDate,
        DateTime endDate)
    {
        try
        {
            // Both bounds are inclusive, so a message received exactly at startDate or endDate is
            // returned.
            return await new MongoQuery<EmailMessage>(this._dbCentre.GetCollection<EmailMessage>())
                .Where(e => e.MailboxId == new DbObjectId(mailboxId.ToString()) && 
                           !e.IsDeleted &&
                           e.ReceivedDate >= startDate && 
                           e.ReceivedDate <= endDate)
                .OrderByDescending(e => e.ReceivedDate)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Failed to get emails by date range for mailbox {MailboxId}", mailboxId);
            throw;
        }
    }

    public async Task<List<EmailMessage>> GetEmailsByRecipientAsync(long mailboxId, string recipientAddress)
    {
        try
        {
            // Both sides are lower-cased before comparing, so addresses that differ only in letter
            // case match. A message that lists the address more than once is still returned once.
            return await new MongoQuery<EmailMessage>(this._dbCentre.GetCollection<EmailMessage>())
                .Where(e => e.MailboxId == new DbObjectId(mailboxId.ToString()) && 
                           !e.IsDeleted &&
                           e.Recipients.Any(r => r.EmailAddress.ToLower() == recipientAddress.ToLower()))
                .OrderByDescending(e => e.ReceivedDate)
                .ToListAsync();
        }
        catch (Exception ex)
        {
            this._logger.LogError(ex, "Failed to get emails by recipient for mailbox {MailboxId}", mailboxId);
            throw;
        }
    }
}
