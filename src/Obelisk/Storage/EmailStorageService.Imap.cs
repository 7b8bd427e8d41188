/*
 * Answers the folder, message, flag, copy and count requests of an IMAP layer from the email
 * store. Each method turns its numeric id into the decimal text of a DbObjectId and queries
 * through _dbCentre.GetQuery, filtering on MailboxId, FolderId or Id. GetMessageAsync,
 * MoveMessageAsync and DeleteMessageAsync forward to GetEmailAsync, MoveToFolderAsync and
 * DeleteEmailAsync. The flag update and the copy also start by loading the message through
 * GetEmailAsync. UpdateMessageFlagsAsync keeps IsRead and IsDeleted in step with the Seen and
 * Deleted flags, which is what GetUnreadCountAsync counts on.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Obelisk.Email;

namespace TorroZo.Services.Obelisk.Storage;

/// <summary>
/// The folder-scoped members the IMAP service calls (IEmailStorageService). Same failure policies as the base file:
/// single-item lookups log and return null, writes log and return false, lists and counts log and rethrow
/// </summary>
public partial class EmailStorageService
{
    public async Task<List<MailboxFolder>> GetFoldersAsync(long mailboxId, CancellationToken cancellationToken = default)
    {
        try
        {
            var id = new DbObjectId(mailboxId.ToString());
            // Only folders with IsActive set are listed; GetFolderAsync below has no such filter,
            // so an inactive folder can still be fetched by its id.
            return await _dbCentre.GetQuery<MailboxFolder>().Where(f => f.MailboxId == id && f.IsActive).ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get folders for mailbox {MailboxId}", mailboxId);
            throw;
        }
    }

    public async Task<MailboxFolder?> GetFolderAsync(long folderId, CancellationToken cancellationToken = default)
    {
        try
        {
            var id = new DbObjectId(folderId.ToString());
            return await _dbCentre.GetQuery<MailboxFolder>().Where(f => f.Id == id).FirstOrDefaultAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get folder {FolderId}", folderId);
            // A query error and a missing folder both end as null here, so callers cannot tell
            // them apart.
            return null;
        }
    }

    public async Task<Mailbox?> GetMailboxAsync(long mailboxId, CancellationToken cancellationToken = default)
    {
        try
        {
            var id = new DbObjectId(mailboxId.ToString());
            return await _dbCentre.GetQuery<Mailbox>().Where(m => m.Id == id).FirstOrDefaultAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get mailbox {MailboxId}", mailboxId);
            return null;
        }
    }

    /// <summary>One page of a folder's messages, oldest first</summary>
    public async Task<List<EmailMessage>> GetMessagesAsync(long folderId, int offset, int limit, CancellationToken cancellationToken = default)
    {
        try
        {
            var id = new DbObjectId(folderId.ToString());
            // Sorting by ReceivedDate comes before Skip and Take, so offset 20 with limit 10
            // returns the 21st to 30th oldest messages, and an offset past the end gives an empty
            // list.
            return await _dbCentre.GetQuery<EmailMessage>().Where(e => e.FolderId == id)
                .OrderBy(e => e.ReceivedDate).Skip(offset).Take(limit).ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get messages for folder {FolderId}", folderId);
            throw;
        }
    }

    public Task<EmailMessage?> GetMessageAsync(long messageId, CancellationToken cancellationToken = default) =>
        GetEmailAsync(messageId, cancellationToken);

    /// <summary>Messages of the folder whose subject, sender, text or HTML body contains the query</summary>
    public async Task<List<EmailMessage>> SearchMessagesAsync(long folderId, string query, CancellationToken cancellationToken = default)
    {
        try
        {
            var id = new DbObjectId(folderId.ToString());
            // Every match is returned, with no paging or order, and soft-deleted messages are not
            // excluded, unlike SearchEmailsAsync, which lowercases both sides and stops at 100
            // results.
            return await _dbCentre.GetQuery<EmailMessage>()
                .Where(e => e.FolderId == id && (e.Subject.Contains(query) || e.FromAddress.Contains(query) ||
                                                 e.BodyText.Contains(query) || e.BodyHtml.Contains(query)))
                .ToListAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to search folder {FolderId} with query {Query}", folderId, query);
            throw;
        }
    }

    /// <summary>
    /// Merges the given flags into the message's embedded flags by Name (a passed flag replaces the one of the same
    /// name, the others stay) and mirrors \Seen to IsRead and \Deleted to IsDeleted; false when the message is missing
    /// </summary>
    public async Task<bool> UpdateMessageFlagsAsync(long messageId, IEnumerable<EmailFlag> flags, CancellationToken cancellationToken = default)
    {
        try
        {
            var message = await GetEmailAsync(messageId, cancellationToken);
            // A null from GetEmailAsync is reported as false without writing anything.
            if (message == null)
                return false;
            // When Flags is non-null, the list on the loaded message is edited in place; a null
            // Flags starts from an empty list.
            var merged = message.Flags ?? new List<EmailFlag>();
            foreach (var flag in flags)
            {
                // Removing by Name before adding means a passed flag replaces the stored one and
                // moves to the end: stored [Seen=true, Flagged=true] merged with [Seen=false]
                // becomes [Flagged=true, Seen=false], and if a name is passed twice the later one
                // wins.
                merged.RemoveAll(f => f.Name == flag.Name);
                merged.Add(flag);
            }
            // A missing Seen or Deleted flag leaves IsRead or IsDeleted as stored; in the example
            // above IsRead becomes false, so the message counts as unread again.
            var isRead = merged.FirstOrDefault(f => f.Name == EmailFlags.Seen)?.Value ?? message.IsRead;
            var isDeleted = merged.FirstOrDefault(f => f.Name == EmailFlags.Deleted)?.Value ?? message.IsDeleted;
            // The merged list, both booleans and both timestamps go out in one update filtered by
            // the message's Id, and each timestamp reads DateTime.UtcNow separately.
            await _dbCentre.GetQuery<EmailMessage>().Where(e => e.Id == message.Id)
                .Set(e => e.Flags, merged).Set(e => e.IsRead, isRead).Set(e => e.IsDeleted, isDeleted)
                .Set(e => e.ModifiedDate, DateTime.UtcNow).Set(e => e.UpdatedAt, DateTime.UtcNow)
                .UpdateAsync();
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update flags of message {MessageId}", messageId);
            return false;
        }
    }

    public Task<bool> MoveMessageAsync(long messageId, long targetFolderId, CancellationToken cancellationToken = default) =>
        MoveToFolderAsync(messageId, targetFolderId, cancellationToken);

    /// <summary>Inserts a copy of the message (new id) into the target folder</summary>
    public async Task<bool> CopyMessageAsync(long messageId, long targetFolderId, CancellationToken cancellationToken = default)
    {
        try
        {
            var copy = await GetEmailAsync(messageId, cancellationToken);
            if (copy == null)
                return false;
            copy.Id = DbObjectId.Empty;
            // Only Id and FolderId are changed before the insert, so the copy carries the source's
            // flags, read and deleted state, dates and bodies as loaded.
            copy.FolderId = new DbObjectId(targetFolderId.ToString());
            await _dbCentre.GetQuery<EmailMessage>().InsertOneAsync(copy);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to copy message {MessageId} to folder {FolderId}", messageId, targetFolderId);
            return false;
        }
    }

    public Task<bool> DeleteMessageAsync(long messageId, CancellationToken cancellationToken = default) =>
        DeleteEmailAsync(messageId, cancellationToken);

    public async Task<int> GetMessageCountAsync(long folderId, CancellationToken cancellationToken = default)
    {
        try
        {
            var id = new DbObjectId(folderId.ToString());
            // Every message with this FolderId is counted, soft-deleted ones included, and the
            // wider count result is cast down to int.
            return (int)await _dbCentre.GetQuery<EmailMessage>().Where(e => e.FolderId == id).CountAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to count messages of folder {FolderId}", folderId);
            throw;
        }
    }

    public async Task<int> GetUnreadCountAsync(long folderId, CancellationToken cancellationToken = default)
    {
        try
        {
            var id = new DbObjectId(folderId.ToString());
            // Unread means IsRead is false, the value UpdateMessageFlagsAsync derives from the
            // Seen flag; deleted messages are not excluded here either.
            return (int)await _dbCentre.GetQuery<EmailMessage>().Where(e => e.FolderId == id && !e.IsRead).CountAsync();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to count unread messages of folder {FolderId}", folderId);
            throw;
        }
    }
}
