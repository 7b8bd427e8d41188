namespace TorroZo.Services.Obelisk.CardDav;

/// <summary>
/// Service interface for CardDAV (vCard Extensions to WebDAV) operations
/// </summary>
public interface ICardDavService
{
    /// <summary>
    /// Gets contact data for a specific address book
    /// </summary>
    /// <param name="addressBookId">Address book identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Contact data in vCard format</returns>
    Task<string> GetContactDataAsync(string addressBookId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Creates a new contact
    /// </summary>
    /// <param name="addressBookId">Address book identifier</param>
    /// <param name="contactData">Contact data in vCard format</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if successful, false otherwise</returns>
    Task<bool> CreateContactAsync(string addressBookId, string contactData, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Updates an existing contact
    /// </summary>
    /// <param name="addressBookId">Address book identifier</param>
    /// <param name="contactId">Contact identifier</param>
    /// <param name="contactData">Updated contact data in vCard format</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if successful, false otherwise</returns>
    Task<bool> UpdateContactAsync(string addressBookId, string contactId, string contactData, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Deletes a contact
    /// </summary>
    /// <param name="addressBookId">Address book identifier</param>
    /// <param name="contactId">Contact identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if successful, false otherwise</returns>
    Task<bool> DeleteContactAsync(string addressBookId, string contactId, CancellationToken cancellationToken = default);
}
