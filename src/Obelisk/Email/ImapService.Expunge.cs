/*
 * Permanently removes every soft-deleted message in a folder, together with its recipient,
 * attachment and flag documents. Messages are handled one at a time: children first, then the
 * message itself. If a step throws midway, earlier messages are already fully gone, and the
 * current one may have lost only some of its children; the catch then logs and returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Services.Obelisk.Email;

public partial class ImapService : IImapService
{
    public async Task<bool> ExpungeAsync(long folderId)
    {
        try
        {
            // Only messages that DeleteMessageAsync has marked IsDeleted are selected; live
            // messages in the folder are untouched.
            List<EmailMessage> messages = await new MongoQuery<EmailMessage>(_dbCentre
                    .GetCollection<EmailMessage>(null))
                .Where(m => m.FolderId == new DbObjectId(folderId.ToString()) && m.IsDeleted)
                .ToListAsync();

            foreach (var message in messages)
            {
                // Child documents are found by their EmailMessageId link, and whole lists are
                // loaded only to collect their ids for the delete below.
                List<EmailRecipient> recipients = await new MongoQuery<EmailRecipient>(_dbCentre
                        .GetCollection<EmailRecipient>(null))
                    .Where(r => r.EmailMessageId == message.Id)
                    .ToListAsync();

                List<EmailAttachment> attachments = await new MongoQuery<EmailAttachment>(_dbCentre
                        .GetCollection<EmailAttachment>(null))
                    .Where(a => a.EmailMessageId == message.Id)
                    .ToListAsync();

                List<EmailFlag> flags = await new MongoQuery<EmailFlag>(_dbCentre
                        .GetCollection<EmailFlag>(null))
                    .Where(f => f.EmailMessageId == message.Id)
                    .ToListAsync();

                // The Any guards skip the delete call when a message has no documents of that
                // kind.
                if (recipients.Any())
                {
                    List<DbObjectId> recipientIds = recipients.Select((EmailRecipient r) => r.Id).ToList();
                    await new MongoQuery<EmailRecipient>(_dbCentre.GetCollection<EmailRecipient>(null))
                        .Where(r => recipientIds.Contains(r.Id)).DeleteManyAsync();
                }

                if (attachments.Any())
                {
                    List<DbObjectId> attachmentIds = attachments.Select((EmailAttachment a) => a.Id).ToList();
                    await new MongoQuery<EmailAttachment>(_dbCentre.GetCollection<EmailAttachment>(null))
                        .Where(a => attachmentIds.Contains(a.Id)).DeleteManyAsync();
                }

                if (flags.Any())
                {
                    List<DbObjectId> flagIds = flags.Select((EmailFlag f) => f.Id).ToList();
                    await new MongoQuery<EmailFlag>(_dbCentre.GetCollection<EmailFlag>(null))
                        .Where(f => flagIds.Contains(f.Id)).DeleteManyAsync();
                }

                // The message document goes last, after every child pointing at it has been
                // removed.
                await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>(null))
                    .Where(m => m.Id == message.Id).DeleteOneAsync();
            }

            // The count is the number of messages found. A folder with no deleted messages logs
            // zero and still returns true.
            _logger.LogInformation("Expunged {Count} messages from folder {FolderId}", messages.Count, folderId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to expunge messages from folder {FolderId}", folderId);
            return false;
        }
    }
}
