/*
 * Adds flags to messages and checks mailbox storage quota against MongoDB collections, reading and
 * writing through MongoQuery wrappers over collections from the shared _dbCentre. Both methods
 * catch every exception, log it through _logger and return false, so a caller cannot tell a
 * failure from a negative answer.
 */
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Restme.MongoDb;
using MailboxFolder = TorroZo.Common.Obelisk.Email.MailboxFolder;

namespace TorroZo.Services.Obelisk.Email;

public partial class ImapService : IImapService
{
    public async Task<bool> AddFlagAsync(long messageId, string flag)
    {
        try
        {
            var message = await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                .Where(m => m.Id == new DbObjectId(messageId.ToString()))
                .FirstOrDefaultAsync();
            if (message == null)
                return false;
            // Looking for the same message and flag first makes adding idempotent: a repeated call
            // inserts nothing, but it still logs and returns true.
            var existingFlag = await new MongoQuery<EmailFlag>(_dbCentre.GetCollection<EmailFlag>())
                .Where(f => f.EmailMessageId == new DbObjectId(messageId.ToString()) && f.Flag == flag)
                .FirstOrDefaultAsync();
            if (existingFlag == null)
            {
                await new MongoQuery<EmailFlag>(_dbCentre.GetCollection<EmailFlag>()).InsertOneAsync(new EmailFlag
                {
                    EmailMessageId = new DbObjectId(messageId.ToString()),
                    Flag = flag,
                    CreatedAt = DateTime.UtcNow,
                    EmailId = messageId, FlagName = flag, FlaggedDate = DateTime.UtcNow
                });
            }
            _logger.LogInformation("Added flag {Flag} to message {MessageId}", flag, messageId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to add flag {Flag} to message {MessageId}", flag, messageId);
            return false;
        }
    }

    /// <summary>
    /// This method is not declared on IImapService, and a missing mailbox also yields false.
    /// </summary>
    public async Task<bool> CheckMailboxQuotaAsync(long mailboxId)
    {
        try
        {
            var mailbox = await new MongoQuery<Common.Obelisk.Email.Mailbox>(_dbCentre.GetCollection<Common.Obelisk.Email.Mailbox>())
                .Where(m => m.Id == new DbObjectId(mailboxId.ToString()))
                .FirstOrDefaultAsync();
            if (mailbox == null)
                return false;
            // Every non-deleted message of the mailbox is loaded, and the sizes are summed in
            // memory as long so the total does not overflow int across many messages.
            var usedQuota = (await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                    .Where(m => m.MailboxId == new DbObjectId(mailboxId.ToString()) && !m.IsDeleted)
                    .ToListAsync())
                .Sum(m => (long)m.Size);
            // The comparison is strict: with QuotaSize 1000, a total of 999 returns true while
            // exactly 1000 returns false.
            return usedQuota < mailbox.QuotaSize;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check mailbox quota for {MailboxId}", mailboxId);
            return false;
        }
    }
}
