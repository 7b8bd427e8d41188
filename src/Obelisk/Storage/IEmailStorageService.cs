using TorroZo.Common.Obelisk.Email;

namespace TorroZo.Services.Obelisk.Storage;

/// <summary>
/// Interface for email storage operations
/// </summary>
public interface IEmailStorageService
{
    /// <summary>
    /// Stores an email message
    /// </summary>
    /// <param name="emailMessage">Email message to store</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Stored email message with generated ID</returns>
    Task<EmailMessage> CreateEmailAsync(EmailMessage emailMessage, CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves an email message by ID
    /// </summary>
    /// <param name="emailId">Email ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Email message or null if not found</returns>
    Task<EmailMessage> GetEmailAsync(long emailId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Updates an existing email message
    /// </summary>
    /// <param name="emailMessage">Email message to update</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if updated successfully</returns>
    Task<bool> UpdateEmailAsync(EmailMessage emailMessage, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes an email message
    /// </summary>
    /// <param name="emailId">Email ID to delete</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if deleted successfully</returns>
    Task<bool> DeleteEmailAsync(long emailId, CancellationToken cancellationToken = default);

    // Used by the SMTP services and the IMAP service
    Task<EmailMessage> StoreEmailAsync(EmailMessage emailMessage, CancellationToken cancellationToken = default);
    Task<List<MailboxFolder>> GetFoldersAsync(long mailboxId, CancellationToken cancellationToken = default);
    Task<MailboxFolder?> GetFolderAsync(long folderId, CancellationToken cancellationToken = default);
    Task<MailboxFolder?> GetFolderByPathAsync(long mailboxId, string folderPath, CancellationToken cancellationToken = default);
    Task<List<EmailMessage>> GetMessagesAsync(long folderId, int offset, int limit, CancellationToken cancellationToken = default);
    Task<EmailMessage?> GetMessageAsync(long messageId, CancellationToken cancellationToken = default);
    Task<List<EmailMessage>> SearchMessagesAsync(long folderId, string query, CancellationToken cancellationToken = default);

    /// <summary>Merges the flags by Name into the message's flags (\Seen mirrored to IsRead, \Deleted to IsDeleted)</summary>
    Task<bool> UpdateMessageFlagsAsync(long messageId, IEnumerable<EmailFlag> flags, CancellationToken cancellationToken = default);
    Task<bool> MoveMessageAsync(long messageId, long targetFolderId, CancellationToken cancellationToken = default);
    Task<bool> CopyMessageAsync(long messageId, long targetFolderId, CancellationToken cancellationToken = default);
    Task<bool> DeleteMessageAsync(long messageId, CancellationToken cancellationToken = default);
    Task<int> GetMessageCountAsync(long folderId, CancellationToken cancellationToken = default);
    Task<int> GetUnreadCountAsync(long folderId, CancellationToken cancellationToken = default);
    Task<Mailbox?> GetMailboxAsync(long mailboxId, CancellationToken cancellationToken = default);
}
