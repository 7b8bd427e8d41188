/*
 * Manages mailboxes, their quota figures and a tree of folders addressed by slash-separated paths,
 * on top of a mailbox repository, a folder repository and an email storage service. Numeric ids
 * are turned into strings for the repositories, and the string id the repository issues for a new
 * mailbox is parsed back to a long so that its INBOX can be created. Most mailbox and quota
 * methods catch exceptions, log them and return a neutral value such as null, false, 0 or an empty
 * list, while CreateMailboxAsync and CreateFolderAsync log and rethrow. Quota figures come from
 * the stored UsedSize and QuotaSize fields, while folder size is summed from the messages held in
 * storage. Rename and move both go through SetFolderPathAsync, which rewrites the folder and then
 * every folder whose path lies beneath its old path.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Data.Repositories.Obelisk.Email;
using TorroZo.Services.Obelisk.Storage;

namespace TorroZo.Services.Obelisk.Email;

public class MailboxService : IOEliteService
{
    private readonly MailboxRepository            _mailboxRepository;
    private readonly MailboxFolderRepository      _mailboxFolderRepository;
    /// <summary>
    /// Folder listings, message counts and message sizes come from this storage service, whereas
    /// single-folder reads and all folder writes go through the folder repository.
    /// </summary>
    private readonly IEmailStorageService         _emailStorage;
    private readonly ILogger<MailboxService>      _logger;

    public MailboxService(
        MailboxRepository mailboxRepository,
        MailboxFolderRepository mailboxFolderRepository,
        IEmailStorageService emailStorage,
        ILogger<MailboxService> logger)
    {
        _mailboxRepository       = mailboxRepository;
        _mailboxFolderRepository = mailboxFolderRepository;
        _emailStorage            = emailStorage;
        _logger                  = logger;
    }

    #region Mailbox Management

    /// <summary>
    /// A missing mailbox and a repository failure both come back as null, so callers cannot tell
    /// the two apart.
    /// </summary>
    public async Task<Mailbox?> GetMailboxAsync(long mailboxId, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _mailboxRepository.GetByIdAsync(mailboxId.ToString(), cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting mailbox {MailboxId}", mailboxId);
            return null;
        }
    }

    public async Task<Mailbox?> GetMailboxByEmailAsync(string emailAddress, CancellationToken cancellationToken = default)
    {
        try
        {
            return await _mailboxRepository.GetByEmailAsync(emailAddress, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting mailbox by email {EmailAddress}", emailAddress);
            return null;
        }
    }

    /// <summary>
    /// Wraps the single result of GetByUserIdAsync in a list, so the list holds at most one
    /// mailbox; it is empty when none is found or when the lookup throws.
    /// </summary>
    public async Task<List<Mailbox>> GetMailboxesByUserAsync(long userId, CancellationToken cancellationToken = default)
    {
        try
        {
            // Currently using individual Mailbox documents - get single mailbox by UserId
            var mailbox = await _mailboxRepository.GetByUserIdAsync(userId.ToString(), cancellationToken);
            return mailbox != null ? new List<Mailbox> { mailbox } : new List<Mailbox>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting mailboxes for user {UserId}", userId);
            return new List<Mailbox>();
        }
    }

    public async Task<Mailbox?> CreateMailboxAsync(long userId, string emailAddress, string displayName, CancellationToken cancellationToken = default)
    {
        try
        {
            // The default quota is 1024 * 1024 * 1024 = 1,073,741,824 bytes, which still fits in
            // int arithmetic before it is stored.
            var mailbox = new Mailbox
            {
                UserId = new DbObjectId(userId.ToString()),
                EmailAddress = emailAddress,
                DisplayName = displayName,
                QuotaSize = 1024 * 1024 * 1024, // 1GB default quota
                UsedSize = 0,
                IsActive = true,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            // The INBOX can only be made after the mailbox is stored, because it needs the new id;
            // long.Parse requires that id to be numeric, and any failure in either step is logged
            // and rethrown.
            var id = await _mailboxRepository.CreateAsync(mailbox, cancellationToken);
            _logger.LogInformation("Created mailbox {MailboxId} for user {UserId}", id, userId);
            mailbox.Id = new DbObjectId(id);
            await CreateFolderAsync(long.Parse(id), "INBOX", cancellationToken: cancellationToken); // where intake and IMAP read
            return mailbox;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating mailbox for user {UserId}", userId);
            throw;
        }
    }

    /// <summary>
    /// Only DisplayName and QuotaSize are copied from the argument, and the record is chosen by
    /// mailboxId rather than by the argument's own Id; every other field keeps its stored value.
    /// </summary>
    public async Task<bool> UpdateMailboxAsync(long mailboxId, Mailbox mailbox, CancellationToken cancellationToken = default)
    {
        try
        {
            var existing = await _mailboxRepository.GetByIdAsync(mailboxId.ToString(), cancellationToken);
            if (existing == null)
                return false;

            existing.DisplayName = mailbox.DisplayName;
            existing.QuotaSize = mailbox.QuotaSize;
            existing.UpdatedAt = DateTime.UtcNow;

            var result = await _mailboxRepository.UpdateAsync(existing, cancellationToken);
            _logger.LogInformation("Updated mailbox {MailboxId}", mailboxId);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating mailbox {MailboxId}", mailboxId);
            return false;
        }
    }

    /// <summary>
    /// Only the mailbox record is deleted here; its folders are not touched by this method.
    /// </summary>
    public async Task<bool> DeleteMailboxAsync(long mailboxId, CancellationToken cancellationToken = default)
    {
        try
        {
            var result = await _mailboxRepository.DeleteAsync(mailboxId.ToString(), cancellationToken);
            if (result)
            {
                _logger.LogInformation("Deleted mailbox {MailboxId}", mailboxId);
            }
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting mailbox {MailboxId}", mailboxId);
            return false;
        }
    }

    #endregion

    #region Quota Management

    /// <summary>
    /// Returns true only while UsedSize is strictly below QuotaSize, so with a quota of 1000 and
    /// 1000 used it returns false. A missing mailbox or an error also gives false.
    /// </summary>
    public async Task<bool> CheckQuotaAsync(long mailboxId, CancellationToken cancellationToken = default)
    {
        try
        {
            var mailbox = await _mailboxRepository.GetByIdAsync(mailboxId.ToString(), cancellationToken);
            if (mailbox == null)
                return false;

            var usedSpace = await GetUsedSpaceAsync(mailboxId, cancellationToken);
            return usedSpace < mailbox.QuotaSize;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking quota for mailbox {MailboxId}", mailboxId);
            return false;
        }
    }

    /// <summary>
    /// Reads the stored UsedSize counter instead of summing messages; a missing mailbox or an error
    /// gives 0.
    /// </summary>
    public async Task<long> GetUsedSpaceAsync(long mailboxId, CancellationToken cancellationToken = default)
    {
        try
        {
            var mailbox = await _mailboxRepository.GetByIdAsync(mailboxId.ToString(), cancellationToken);
            return mailbox?.UsedSize ?? 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting used space for mailbox {MailboxId}", mailboxId);
            return 0;
        }
    }

    /// <summary>
    /// The result is clamped at zero, so a quota of 500 with 800 used gives 0 rather than -300, for
    /// example after SetQuotaAsync has lowered the quota.
    /// </summary>
    public async Task<long> GetAvailableSpaceAsync(long mailboxId, CancellationToken cancellationToken = default)
    {
        try
        {
            var mailbox = await _mailboxRepository.GetByIdAsync(mailboxId.ToString(), cancellationToken);
            if (mailbox == null)
                return 0;

            var usedSpace = await GetUsedSpaceAsync(mailboxId, cancellationToken);
            return Math.Max(0, mailbox.QuotaSize - usedSpace);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting available space for mailbox {MailboxId}", mailboxId);
            return 0;
        }
    }

    /// <summary>
    /// A missing mailbox yields 0 available space and so counts as full. The error path returns
    /// true, the opposite of the false the other quota checks return.
    /// </summary>
    public async Task<bool> IsMailboxFullAsync(long mailboxId, CancellationToken cancellationToken = default)
    {
        try
        {
            var availableSpace = await GetAvailableSpaceAsync(mailboxId, cancellationToken);
            return availableSpace <= 0;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking if mailbox is full {MailboxId}", mailboxId);
            return true;
        }
    }

    /// <summary>
    /// The new quota is not compared with UsedSize, so it may be set below the space already used;
    /// GetAvailableSpaceAsync then reports 0.
    /// </summary>
    public async Task<bool> SetQuotaAsync(long mailboxId, long quotaSize, CancellationToken cancellationToken = default)
    {
        try
        {
            var mailbox = await _mailboxRepository.GetByIdAsync(mailboxId.ToString(), cancellationToken);
            if (mailbox == null)
                return false;

            mailbox.QuotaSize = quotaSize;
            mailbox.UpdatedAt = DateTime.UtcNow;
            var result = await _mailboxRepository.UpdateAsync(mailbox, cancellationToken);
            _logger.LogInformation("Set quota for mailbox {MailboxId} to {QuotaSize}", mailboxId, quotaSize);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error setting quota for mailbox {MailboxId}", mailboxId);
            return false;
        }
    }

    #endregion

    #region Folder Management

    public Task<List<MailboxFolder>> GetFoldersAsync(long mailboxId, CancellationToken cancellationToken = default) =>
        _emailStorage.GetFoldersAsync(mailboxId, cancellationToken);

    public Task<MailboxFolder?> GetFolderAsync(long folderId, CancellationToken cancellationToken = default) =>
        _mailboxFolderRepository.GetByIdAsync(folderId.ToString(), cancellationToken);

    /// <summary>
    /// Duplicates are detected per mailbox by name and parent path, and the
    /// InvalidOperationException thrown for one is logged and rethrown by the catch below. With
    /// parent "Work" and name "Projects" the path is "Work/Projects"; with the default empty parent
    /// the path is just the name and ParentPath is stored as null.
    /// </summary>
    public async Task<MailboxFolder?> CreateFolderAsync(long mailboxId, string folderName, string parentPath = "", CancellationToken cancellationToken = default)
    {
        try
        {
            var mailboxIdStr = mailboxId.ToString();
            
            // Check if folder already exists
            var exists = await _mailboxFolderRepository.ExistsAsync(mailboxIdStr, folderName, parentPath, cancellationToken);
            if (exists)
            {
                throw new InvalidOperationException($"Folder '{folderName}' already exists in path '{parentPath}'");
            }

            var fullPath = string.IsNullOrEmpty(parentPath) ? folderName : $"{parentPath}/{folderName}";
            
            var folder = new MailboxFolder
            {
                Name = folderName,
                Path = fullPath,
                ParentPath = string.IsNullOrEmpty(parentPath) ? null : parentPath,
                MailboxId = new DbObjectId(mailboxIdStr),
                IsActive = true,
                IsSubscribed = true,
                CreatedOnUtc = DateTime.UtcNow,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow
            };

            var createdFolder = await _mailboxFolderRepository.CreateAsync(folder, cancellationToken);
            _logger.LogInformation("Created folder '{FolderName}' for mailbox {MailboxId} at path '{Path}'", 
                folderName, mailboxId, fullPath);
            
            return createdFolder;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating folder '{FolderName}' for mailbox {MailboxId}", folderName, mailboxId);
            throw;
        }
    }

    /// <summary>Soft delete (the folder goes inactive); false when there is no such folder</summary>
    public async Task<bool> DeleteFolderAsync(long folderId, CancellationToken cancellationToken = default)
    {
        // Only this folder is marked inactive; folders beneath it keep their IsActive value.
        if (await GetFolderAsync(folderId, cancellationToken) == null)
            return false;
        await _mailboxFolderRepository.UpdateAsync(folderId, f => { f.IsActive = false; f.UpdatedAt = DateTime.UtcNow; });
        return true;
    }

    /// <summary>
    /// Keeps the current parent path and changes only the name; false means no folder has that id.
    /// </summary>
    public async Task<bool> RenameFolderAsync(long folderId, string newName, CancellationToken cancellationToken = default)
    {
        var folder = await GetFolderAsync(folderId, cancellationToken);
        return folder != null && await SetFolderPathAsync(folder, newName, folder.ParentPath, cancellationToken);
    }

    /// <summary>
    /// Keeps the current name and changes only the parent path; an empty newParentPath moves the
    /// folder to the root.
    /// </summary>
    public async Task<bool> MoveFolderAsync(long folderId, string newParentPath, CancellationToken cancellationToken = default)
    {
        var folder = await GetFolderAsync(folderId, cancellationToken);
        return folder != null && await SetFolderPathAsync(folder, folder.Name, newParentPath, cancellationToken);
    }

    /// <summary>Gives the folder its new name and parent path; the folders beneath it follow under the new path</summary>
    private async Task<bool> SetFolderPathAsync(MailboxFolder folder, string name, string? parentPath, CancellationToken cancellationToken)
    {
        // The old path is captured first because it serves both as the prefix for finding
        // descendants and as the length to cut from their paths.
        var oldPath = folder.Path;
        var newPath = string.IsNullOrEmpty(parentPath) ? name : $"{parentPath}/{name}";
        await _mailboxFolderRepository.UpdateAsync(folder.Id, f => { f.Name = name; f.Path = newPath; f.ParentPath = string.IsNullOrEmpty(parentPath) ? null : parentPath; f.UpdatedAt = DateTime.UtcNow; });
        // Descendants are matched by the old path plus "/", compared ordinally, so renaming "Work"
        // does not also catch a sibling such as "Workshop". The listing comes from the storage
        // service, keyed by the mailbox id parsed back into a long.
        foreach (var sub in (await GetFoldersAsync(long.Parse(folder.MailboxId.ToString()!), cancellationToken)).Where(f => f.Path.StartsWith(oldPath + "/", StringComparison.Ordinal)))
        {
            // Only the leading old-path part is replaced. Renaming root "Work" to "Jobs" turns
            // "Work/A/B" into "Jobs/A/B" and its ParentPath "Work/A" into "Jobs/A", while a direct
            // child with ParentPath "Work" gets "Jobs" because the slice is empty.
            await _mailboxFolderRepository.UpdateAsync(sub.Id, f => { f.Path = newPath + f.Path[oldPath.Length..]; f.ParentPath = newPath + f.ParentPath?[oldPath.Length..]; f.UpdatedAt = DateTime.UtcNow; });
        }
        _logger.LogInformation("Folder {FolderId} moved from '{OldPath}' to '{NewPath}'", folder.Id, oldPath, newPath);
        // There is no try/catch here, so repository errors reach the caller of RenameFolderAsync
        // or MoveFolderAsync; once all updates finish the result is always true.
        return true;
    }

    public Task<int> GetMessageCountAsync(long folderId, CancellationToken cancellationToken = default) =>
        _emailStorage.GetMessageCountAsync(folderId, cancellationToken);

    public Task<int> GetUnreadCountAsync(long folderId, CancellationToken cancellationToken = default) =>
        _emailStorage.GetUnreadCountAsync(folderId, cancellationToken);

    /// <summary>
    /// Loads every message of the folder in a single call and widens each Size to long before
    /// summing, so that a large folder does not overflow int.
    /// </summary>
    public async Task<long> GetFolderSizeAsync(long folderId, CancellationToken cancellationToken = default) =>
        (await _emailStorage.GetMessagesAsync(folderId, 0, int.MaxValue, cancellationToken)).Sum(m => (long)m.Size);

    #endregion
}
