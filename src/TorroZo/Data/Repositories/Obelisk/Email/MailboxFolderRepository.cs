using TorroZo.Common.Global;
using TorroZo.Common.Obelisk.Email;

namespace TorroZo.Data.Repositories.Obelisk.Email;

/// <summary>
/// Folders of mailboxes. Built by the IMAP service from the framework core, and by DI the same way
/// </summary>
public class MailboxFolderRepository : DataRepository
{
    public MailboxFolderRepository(OeCore oeCore) : base(oeCore)
    {
    }

    public Task<MailboxFolder?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        var folderId = new DbObjectId(id);
        return DbCentre.GetQuery<MailboxFolder>().Where(f => f.Id == folderId).FirstOrDefaultAsync()!;
    }

    /// <summary>Loads the folder, applies the change and saves it</summary>
    public async Task UpdateAsync(DbObjectId id, Action<MailboxFolder> update)
    {
        var folder = await GetByIdAsync(id.ToString());
        if (folder == null)
            return;
        update(folder);
        folder.FolderName = folder.Name;
        folder.UpdatedOnUtc = DateTime.UtcNow;
        await DbCentre.GetQuery<MailboxFolder>().Where(f => f.Id == id).UpdateOneAsync(folder);
    }

    /// <summary>Whether the mailbox has an active folder of that name under the parent path (root: null or "")</summary>
    public Task<bool> ExistsAsync(string mailboxId, string folderName, string? parentPath, CancellationToken cancellationToken = default)
    {
        DbObjectId? mailbox = new DbObjectId(mailboxId);
        var path = string.IsNullOrEmpty(parentPath) ? folderName : $"{parentPath}/{folderName}";
        return DbCentre.GetQuery<MailboxFolder>().Where(f => f.MailboxId == mailbox && f.Path == path && f.IsActive).AnyAsync();
    }

    public async Task<MailboxFolder> CreateAsync(MailboxFolder folder, CancellationToken cancellationToken = default)
    {
        folder.FolderName = folder.Name;
        if (folder.CreatedOnUtc == default)
            folder.CreatedOnUtc = DateTime.UtcNow;
        return await DbCentre.GetQuery<MailboxFolder>().InsertOneAsync(folder);
    }
}
