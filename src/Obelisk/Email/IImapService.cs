/*
 * Declares the asynchronous contract for mailbox folders, messages and per-message flags, each
 * addressed by long ids. Lookups return null when nothing matches, and changing calls report
 * success as a bool.
 */
using Microsoft.Extensions.Configuration;
using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Restme.MongoDb;
namespace TorroZo.Services.Obelisk.Email;

public interface IImapService
{
    Task<MailboxFolder?> GetFolderByNameAsync(long mailboxId, string folderName);
    Task<MailboxFolder?> GetFolderByTypeAsync(long mailboxId, Common.Obelisk.Email.FolderTypeEnum folderType);
    Task<List<MailboxFolder>> GetAllFoldersAsync(long mailboxId);
    Task<MailboxFolder?> CreateFolderAsync(long mailboxId, string folderName, FolderTypeEnum folderType, long? parentFolderId = null);
    Task<bool> DeleteFolderAsync(long folderId);
    /// <summary>
    /// limit and offset page through a folder's messages, and by default the call returns the first
    /// 100.
    /// </summary>
    Task<List<EmailMessage>?> FetchMessagesFromFolderAsync(long mailboxId, long folderId, int limit = 100, int offset = 0);
    Task<EmailMessage?> FetchMessageFromFolderAsync(long mailboxId, long folderId, long messageId);
    /// <summary>
    /// Moving and copying take only the message and the target folder, so the source folder is not
    /// passed.
    /// </summary>
    Task<bool> MoveMessageToFolderAsync(long messageId, long targetFolderId);
    Task<bool> AddFlagAsync(long messageId, string flag);
    Task<bool> RemoveFlagAsync(long messageId, string flag);
    Task<List<string>> GetMessageFlagsAsync(long messageId);
    Task<bool> CopyMessageToFolderAsync(long messageId, long targetFolderId);
    Task<int> GetUnseenMessageCountAsync(long mailboxId);
    Task SyncIsReadAndHasAttachmentForFolderAsync(long mailboxId, long folderId);
}
