using Microsoft.Extensions.Logging;
using MongoDB.Bson;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Data.Repositories.Obelisk.Email;
using TorroZo.Restme.MongoDb;
using TorroZo.Services.Interfaces;

namespace TorroZo.Services.Obelisk.Email;

/// <summary>
/// IMAP service for managing email folders and messages
/// </summary>
public partial class ImapService : IImapService
{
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

            if (targetFolder is null)
                return false;

            // Update message folder
            email.FolderId = new DbObjectId(targetFolderId.ToString());
            email.UpdatedAt = DateTime.UtcNow;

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

    public async Task<bool> RemoveFlagAsync(
        long messageId,
        string flag,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var emailFlag = await new MongoQuery<EmailFlag>(
                _dbCentre.GetCollection<EmailFlag>()
            )
            .Where(f =>
                f.EmailMessageId == new DbObjectId(messageId.ToString()) &&
                f.Flag == flag
            )
            .FirstOrDefaultAsync();
            if (emailFlag is not null)
            {
                // Remove flag entity
                await new MongoQuery<EmailFlag>(
                    _dbCentre.GetCollection<EmailFlag>()
                )
                .Where(f =>
                    f.Id == emailFlag.Id
                )
                .DeleteOneAsync();
            }

            _logger.LogInformation("Removed flag {Flag} from message {MessageId}",
                flag, messageId);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to remove flag {Flag} from message {MessageId}",
                flag, messageId);
            return false;
        }
    }

    public async Task<bool> RenameFolderAsync(
        long folderId,
        string newName,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var folder = await new MongoQuery<MailboxFolder>(
                _dbCentre.GetCollection<MailboxFolder>()
            )
            .Where(f =>
                f.Id == new DbObjectId(folderId.ToString())
            )
            .FirstOrDefaultAsync();

            if (folder is null)
                return false;

            // Check for conflicting folder name at same level
            var conflictingFolders = await new MongoQuery<MailboxFolder>(
                _dbCentre.GetCollection<MailboxFolder>()
            )
            .Where(f =>
                f.ParentFolderId == folder.ParentFolderId &&
                f.Name == newName &&
                f.Id != folder.Id
            )
            .ToListAsync();

            if (conflictingFolders != null && conflictingFolders.Count > 0)
                return false; // Name conflict

            // Update folder name
            folder.Name = newName;

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to rename folder {FolderId} to {NewName}",
                folderId, newName);
            return false;
        }
    }
}
