/*
 * Moves one message to another folder, then passes the message with both its source and target
 * folders to spam learning. The message and target folder are loaded through MongoQuery, while the
 * source folder comes from _folderRepository. An exception from either the update or the learning
 * step is logged and turns into false.
 */
using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Data.Repositories.Obelisk.Email;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Services.Obelisk.Email;

/// <summary>
/// IMAP service for managing email folders and messages
/// </summary>
public partial class ImapService : IImapService
{
    /// <summary>
    /// The cancellation token reaches only the repository lookup and the learning call; the
    /// MongoQuery lookups and update here do not receive it.
    /// </summary>
    public async Task<bool> MoveToFolderAsync(
        long messageId,
        long targetFolderId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var email = await new MongoQuery<EmailMessage>(
                _dbCentre.GetCollection<EmailMessage>()
            )
            .Where(m =>
                m.Id == new DbObjectId(messageId.ToString())
            )
            .FirstOrDefaultAsync();

            if (email is null)
                return false;

            // Stays null when the message has no FolderId, and is handed to spam learning as null
            // in that case.
            MailboxFolder? sourceFolder = null;
            
            // Get source folder if available
            if (email.FolderId.HasValue)
            {
                sourceFolder = await _folderRepository.GetByIdAsync(
                    email.FolderId.ToString()!,
                    cancellationToken
                );
            }

            // Get target folder
            var targetFolder = await new MongoQuery<MailboxFolder>(
                _dbCentre.GetCollection<MailboxFolder>()
            )
            .Where(f =>
                f.Id == new DbObjectId(targetFolderId.ToString())
            )
            .FirstOrDefaultAsync();

            // A missing target returns before any write, so the message keeps its old folder.
            if (targetFolder is null)
                return false;

            // Update message folder
            email.FolderId = new DbObjectId(targetFolderId.ToString());
            email.UpdatedAt = DateTime.UtcNow;
            // The folder change is saved before learning runs. If learning then throws, the
            // message has already moved even though the method returns false.
            await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>()).Where(m => m.Id == email.Id).UpdateOneAsync(email);

            // Trigger spam learning from folder move
            await TriggerSpamLearningAsync(email, sourceFolder, targetFolder, cancellationToken);

            _logger.LogInformation("Moved message {MessageId} to folder {TargetFolderId}",
                messageId, targetFolderId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to move message {MessageId} to folder {TargetFolderId}",
                messageId, targetFolderId);
            return false;
        }
    }
}
