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
}
