using TorroZo.Common.Obelisk.Email;

namespace TorroZo.Services.Obelisk.Email;

/// <summary>
/// Service interface for IMAP operations
/// </summary>
public interface IImapService
{
    /// <summary>
    /// Authenticates a user for IMAP access
    /// </summary>
    /// <param name="username">Username or email address</param>
    /// <param name="password">User password</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if authentication is successful</returns>
    Task<bool> AuthenticateUserAsync(string username, string password, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets email messages from a specific mailbox and folder
    /// </summary>
    /// <param name="mailboxId">Mailbox ID</param>
    /// <param name="folder">Folder name</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Collection of email messages</returns>
    Task<IEnumerable<EmailMessage>> GetMessagesAsync(long mailboxId, string folder, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets a specific email message by ID
    /// </summary>
    /// <param name="mailboxId">Mailbox ID</param>
    /// <param name="messageId">Message ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Email message if found, null otherwise</returns>
    Task<EmailMessage?> GetMessageAsync(long mailboxId, string messageId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Deletes a message from a mailbox
    /// </summary>
    /// <param name="mailboxId">Mailbox ID</param>
    /// <param name="messageId">Message ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if message was deleted successfully</returns>
    Task<bool> DeleteMessageAsync(long mailboxId, string messageId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets mailbox information for a user
    /// </summary>
    /// <param name="emailAddress">Email address</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Mailbox information</returns>
    Task<Mailbox?> GetMailboxByEmailAsync(string emailAddress, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets the count of messages in a folder
    /// </summary>
    /// <param name="folderId">Folder ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Number of messages</returns>
    Task<int> GetMessageCountAsync(long folderId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets the count of unread messages in a folder
    /// </summary>
    /// <param name="folderId">Folder ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Number of unread messages</returns>
    Task<int> GetUnreadCountAsync(long folderId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Creates a new folder in a mailbox
    /// </summary>
    /// <param name="mailboxId">Mailbox ID</param>
    /// <param name="folderName">Folder name</param>
    /// <param name="parentPath">Parent folder path (null for root)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Created folder information</returns>
    Task<MailboxFolder?> CreateFolderAsync(long mailboxId, string folderName, string? parentPath = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets folder information by path
    /// </summary>
    /// <param name="mailboxId">Mailbox ID</param>
    /// <param name="folderPath">Folder path</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Folder information</returns>
    Task<MailboxFolder?> GetFolderAsync(long mailboxId, string folderPath, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Deletes a folder from a mailbox
    /// </summary>
    /// <param name="folderId">Folder ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if folder was deleted successfully</returns>
    Task<bool> DeleteFolderAsync(long folderId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Renames a folder
    /// </summary>
    /// <param name="folderId">Folder ID</param>
    /// <param name="newName">New folder name</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if folder was renamed successfully</returns>
    Task<bool> RenameFolderAsync(long folderId, string newName, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets all folders in a mailbox
    /// </summary>
    /// <param name="mailboxId">Mailbox ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of folders</returns>
    Task<List<MailboxFolder>> GetFoldersAsync(long mailboxId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Expunges messages marked for deletion from a folder
    /// </summary>
    /// <param name="folderId">Folder ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if expunge was successful</returns>
    Task<bool> ExpungeMessagesAsync(long folderId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Searches for messages matching criteria
    /// </summary>
    /// <param name="folderId">Folder ID to search in</param>
    /// <param name="searchQuery">IMAP search query</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of matching messages</returns>
    Task<List<EmailMessage>> SearchMessagesAsync(long folderId, string searchQuery, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Marks a message as read or unread
    /// </summary>
    /// <param name="messageId">Message ID</param>
    /// <param name="isRead">Read status</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if message status was updated successfully</returns>
    Task<bool> MarkAsReadAsync(long messageId, bool isRead = true, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Marks a message for deletion
    /// </summary>
    /// <param name="messageId">Message ID</param>
    /// <param name="isDeleted">Deletion status</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if message was marked for deletion successfully</returns>
    Task<bool> MarkAsDeletedAsync(long messageId, bool isDeleted = true, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Copies a message to another folder
    /// </summary>
    /// <param name="messageId">Message ID to copy</param>
    /// <param name="targetFolderId">Target folder ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if message was copied successfully</returns>
    Task<bool> CopyMessageAsync(long messageId, long targetFolderId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets a page of the messages of a folder
    /// </summary>
    /// <param name="folderId">Folder ID</param>
    /// <param name="offset">Messages to skip</param>
    /// <param name="limit">Most messages to return</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of messages</returns>
    Task<List<EmailMessage>> GetMessagesAsync(long folderId, int offset = 0, int limit = 50, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Stores a raw RFC 822 message (IMAP APPEND) in a folder of a mailbox
    /// </summary>
    /// <param name="mailboxId">Mailbox ID</param>
    /// <param name="folderId">Target folder ID</param>
    /// <param name="message">The message as sent</param>
    /// <param name="flags">The flags given with the message (\Seen, \Flagged, ...)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if the message was stored</returns>
    Task<bool> AppendMessageAsync(long mailboxId, long folderId, byte[] message, IEnumerable<string> flags, CancellationToken cancellationToken = default);
}
