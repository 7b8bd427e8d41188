/*
 * Renames a folder, rewriting its own path and the paths of its direct children, and searches a
 * folder's live messages by text. A folder path is its ParentPath and name joined with a slash,
 * and children are found by a ParentPath equal to the old path. Both methods log errors and return
 * false or an empty list rather than throwing.
 */
using System.Collections.Concurrent;
using System.Net.Mime;
using System.Threading.Channels;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using MimeKit;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.Utils;
using MimeKit.Cryptography;

namespace TorroZo.Services.Obelisk.Email;

public partial class ImapService : IImapService
{

    #region Folder Management


    /// <summary>
    /// The folder is saved before its children. If a child update throws, the folder has the new
    /// name, some children may keep old paths, and the method returns false.
    /// </summary>
    public async Task<bool> RenameFolderAsync(long folderId, string newName)
    {
        try
        {
            var folder = await new MongoQuery<MailboxFolder>(_dbCentre.GetCollection<MailboxFolder>())
                .Where(f => f.Id == new DbObjectId(folderId.ToString()))
                .FirstOrDefaultAsync();

            if (folder == null)
                return false;

            var oldPath = folder.Path;
            // For example, ParentPath "Archive" with newName "Old" gives "Archive/Old". A
            // top-level folder with an empty ParentPath takes the bare name.
            var newPath = string.IsNullOrEmpty(folder.ParentPath) ? newName : $"{folder.ParentPath}/{newName}";

            // Check if a folder with this path already exists in the mailbox
            var existingFolder = await new MongoQuery<MailboxFolder>(_dbCentre.GetCollection<MailboxFolder>())
                .Where(f => f.MailboxId == folder.MailboxId && f.Path == newPath && f.Id != new DbObjectId(folderId.ToString()))
                .FirstOrDefaultAsync();

            // The clash check covers the same mailbox and excludes the folder itself. It has no
            // IsActive filter, so an inactive folder holding the new path also blocks the rename.
            if (existingFolder != null)
            {
                _logger.LogWarning("Folder with name {NewName} already exists in mailbox {MailboxId}", newName, folder.MailboxId);
                return false;
            }

            // Update folder name and path
            folder.Name = newName;
            folder.Path = newPath;
            folder.FolderName = newName;
            folder.UpdatedAt = DateTime.UtcNow;
            await new MongoQuery<MailboxFolder>(_dbCentre.GetCollection<MailboxFolder>()).Where(f => f.Id == folder.Id).UpdateOneAsync(folder);

            // Update direct subfolders
            var subfolders = await new MongoQuery<MailboxFolder>(_dbCentre.GetCollection<MailboxFolder>())
                .Where(f => f.ParentPath == oldPath)
                .ToListAsync();

            // Only folders whose ParentPath equals the old path are rewritten. Renaming "A" to "B"
            // turns child "A/x" into "B/x", while grandchild "A/x/y" keeps ParentPath "A/x" and
            // Path "A/x/y".
            foreach (var subfolder in subfolders)
            {
                subfolder.ParentPath = newPath;
                // The old prefix is cut by length and the new path put in its place: oldPath
                // "Inbox/Work", newPath "Inbox/Jobs" and child "Inbox/Work/Clients" give
                // "Inbox/Jobs/Clients".
                subfolder.Path = newPath + subfolder.Path.Substring(oldPath.Length);
                subfolder.UpdatedAt = DateTime.UtcNow;
                await new MongoQuery<MailboxFolder>(_dbCentre.GetCollection<MailboxFolder>()).Where(f => f.Id == subfolder.Id).UpdateOneAsync(subfolder);
            }

            _logger.LogInformation("Renamed folder {FolderId} to {NewName}", folderId, newName);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to rename folder {FolderId} to {NewName}", folderId, newName);
            return false;
        }
    }

    #endregion

    #region Message Search

    /// <summary>
    /// Returns every live message in the folder whose subject, plain body or sender contains the
    /// text, ignoring case, newest CreatedDate first with no paging. A null searchQuery throws here
    /// and comes back as an empty list.
    /// </summary>
    public async Task<List<EmailMessage>> SearchMessagesAsync(long folderId, string searchQuery)
    {
        try
        {
            // The query is lowered once, and each field is lowered inside the filter, so "Invoice"
            // matches a subject of "INVOICE due".
            var query = searchQuery.ToLowerInvariant();

            var messages = await new MongoQuery<EmailMessage>(_dbCentre.GetCollection<EmailMessage>())
                .Where(m => m.FolderId == new DbObjectId(folderId.ToString()) && !m.IsDeleted &&
                           (m.Subject.ToLower().Contains(query) ||
                            m.BodyText.ToLower().Contains(query) ||
                            m.FromAddress.ToLower().Contains(query)))
                .OrderByDescending(m => m.CreatedDate)
                .ToListAsync();

            return messages;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to search messages in folder {FolderId} with query {SearchQuery}", folderId, searchQuery);
            return new List<EmailMessage>();
        }
    }

    #endregion
}
