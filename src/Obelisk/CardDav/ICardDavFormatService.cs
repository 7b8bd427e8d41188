using TorroZo.Common.Obelisk.Contacts;

namespace TorroZo.Services.Obelisk.CardDav;

/// <summary>
/// Service interface for CardDAV format handling operations
/// </summary>
public interface ICardDavFormatService
{
    /// <summary>
    /// Converts contact data to vCard format
    /// </summary>
    /// <param name="addressBook">Address book info</param>
    /// <param name="contacts">List of contacts</param>
    /// <param name="vCardVersion">vCard version to use</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>vCard data</returns>
    Task<string> ConvertToVCardAsync(AddressBook addressBook, List<Contact> contacts, VCardVersion vCardVersion = VCardVersion.V4_0, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Converts a single contact to vCard format
    /// </summary>
    /// <param name="contact">Contact to convert</param>
    /// <param name="vCardVersion">vCard version to use</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>vCard data</returns>
    Task<string> ConvertContactToVCardAsync(Contact contact, VCardVersion vCardVersion = VCardVersion.V4_0, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Parses vCard data into contact objects
    /// </summary>
    /// <param name="vCardData">vCard data</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of contacts</returns>
    Task<List<Contact>> ParseVCardContactsAsync(string vCardData, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Parses a single vCard contact
    /// </summary>
    /// <param name="contactData">vCard contact data</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Contact object</returns>
    Task<Contact> ParseVCardContactAsync(string contactData, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Validates vCard format
    /// </summary>
    /// <param name="vCardData">vCard data to validate</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Validation result</returns>
    Task<ContactFormatValidationResult> ValidateVCardAsync(string vCardData, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Generates ETag for vCard data
    /// </summary>
    /// <param name="addressBook">Address book info</param>
    /// <param name="contacts">List of contacts</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>ETag value</returns>
    Task<string> GenerateETagAsync(AddressBook addressBook, List<Contact> contacts, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Extracts photo information from vCard
    /// </summary>
    /// <param name="vCardData">vCard data</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Photo information</returns>
    Task<ContactPhotoInfo> ExtractPhotoAsync(string vCardData, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Converts vCard to different version
    /// </summary>
    /// <param name="vCardData">vCard data</param>
    /// <param name="targetVersion">Target vCard version</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Converted vCard data</returns>
    Task<string> ConvertVCardVersionAsync(string vCardData, VCardVersion targetVersion, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Searches vCard data for specific properties
    /// </summary>
    /// <param name="vCardData">vCard data</param>
    /// <param name="searchProperty">Property to search in</param>
    /// <param name="searchValue">Value to search for</param>
    /// <param name="matchType">Type of match (exact, contains, etc.)</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of matching contacts</returns>
    Task<List<Contact>> SearchVCardAsync(string vCardData, string searchProperty, string searchValue, VCardSearchMatch matchType = VCardSearchMatch.Contains, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Extracts specific properties from vCard data
    /// </summary>
    /// <param name="vCardData">vCard data</param>
    /// <param name="properties">List of properties to extract</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Dictionary of property values</returns>
    Task<Dictionary<string, List<string>>> ExtractPropertiesAsync(string vCardData, List<string> properties, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Merges multiple vCard contacts into one
    /// </summary>
    /// <param name="primaryContact">Primary contact data</param>
    /// <param name="secondaryContacts">Secondary contacts to merge</param>
    /// <param name="mergeStrategy">Merge strategy</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Merged contact</returns>
    Task<Contact> MergeContactsAsync(Contact primaryContact, List<Contact> secondaryContacts, ContactMergeStrategy mergeStrategy = ContactMergeStrategy.PreferPrimary, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Finds duplicate contacts based on specified criteria
    /// </summary>
    /// <param name="contacts">List of contacts to check</param>
    /// <param name="matchCriteria">Matching criteria</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of duplicate groups</returns>
    Task<List<List<Contact>>> FindDuplicateContactsAsync(List<Contact> contacts, ContactDuplicateMatchCriteria matchCriteria, CancellationToken cancellationToken = default);
}
