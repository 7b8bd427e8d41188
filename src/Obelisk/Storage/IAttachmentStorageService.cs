using TorroZo.Common.Obelisk.Email;

namespace TorroZo.Services.Obelisk.Storage;

/// <summary>
/// Interface for email attachment storage operations
/// </summary>
public interface IAttachmentStorageService
{
    /// <summary>
    /// Stores an attachment and returns the attachment ID
    /// </summary>
    /// <param name="attachment">Attachment metadata</param>
    /// <param name="content">Attachment content stream</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Attachment ID</returns>
    Task<string> StoreAttachmentAsync(
        EmailAttachment attachment,
        Stream content,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Retrieves an attachment by ID
    /// </summary>
    /// <param name="attachmentId">Attachment ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Attachment content stream</returns>
    Task<Stream> GetAttachmentAsync(string attachmentId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes an attachment
    /// </summary>
    /// <param name="attachmentId">Attachment ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if deleted successfully</returns>
    Task<bool> DeleteAttachmentAsync(string attachmentId, CancellationToken cancellationToken = default);
}
