/*
 * Manages a user's CardDAV address books and contacts through two repositories and converts
 * contacts to and from plain vCard 3.0 text. Every public method first checks ownership, mostly by
 * calling GetAddressBookAsync or GetContactAsync, and only then reads or changes the store. Each
 * public method catches all exceptions, logs them and returns an empty list, null, false, zero or
 * an empty string instead of throwing. Callers therefore cannot tell a failure from a missing or
 * foreign record. Shared state is limited to the injected dependencies.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Common.Obelisk.Contacts;
using TorroZo.Data.Repositories.Obelisk.Contacts;

namespace TorroZo.Services.Obelisk.CardDav;

/// <summary>
/// Holds only the dependencies set in the constructor and keeps no state between calls, so one
/// instance can serve many requests in a row.
/// </summary>
public class CardDavDataService
{
    private readonly AddressBookRepository _addressBookRepository;
    private readonly ContactRepository _contactRepository;
    private readonly CardDavOptions _options;
    private readonly ILogger<CardDavDataService> _logger;

    public CardDavDataService(
        AddressBookRepository addressBookRepository,
        ContactRepository contactRepository,
        IOptions<CardDavOptions> options,
        ILogger<CardDavDataService> logger)
    {
        _addressBookRepository = addressBookRepository;
        _contactRepository = contactRepository;
        // The options value is read once here, so option changes made after construction are not
        // seen by this instance.
        _options = options.Value;
        _logger = logger;
    }

    // === Address Book Management ===

    public async Task<List<AddressBook>> GetUserAddressBooksAsync(string userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Getting address books for user {UserId}", userId);
            // No ownership check is needed because the repository query is filtered by the same
            // userId; an error yields an empty list, which looks the same as a user with no books.
            return await _addressBookRepository.GetByUserIdAsync(userId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get address books for user {UserId}", userId);
            return new List<AddressBook>();
        }
    }

    public async Task<AddressBook> GetAddressBookAsync(string addressBookId, string userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Getting address book {AddressBookId} for user {UserId}", addressBookId, userId);
            // A missing book and a book owned by someone else both end as null, so every caller
            // that verifies ownership through this method treats the two cases alike.
            var addressBook = await _addressBookRepository.GetByIdAsync(addressBookId, cancellationToken);

            // Verify ownership
            if (addressBook != null && addressBook.UserId.ToString() != userId)
            {
                // The comparison above is an exact, case-sensitive string match against
                // UserId.ToString(), so userId must arrive in the same textual form that
                // DbObjectId produces.
                _logger.LogWarning("User {UserId} attempted to access address book {AddressBookId} owned by {OwnerId}",
                    userId, addressBookId, addressBook.UserId);
                return null;
            }

            return addressBook;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get address book {AddressBookId} for user {UserId}", addressBookId,
                userId);
            return null;
        }
    }

    public async Task<AddressBook> CreateAddressBookAsync(string userId, string name, string? description = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Creating address book {Name} for user {UserId}", name, userId);

            // Every new book starts with a fixed color and IsDefault false; the flag is raised
            // below only for a user's first book. Id is read for logging only after CreateAsync
            // returns.
            var addressBook = new AddressBook
            {
                UserId = new DbObjectId(userId),
                Name = name,
                Description = description,
                IsDefault = false,
                Color = "#0078D4",
                CreatedOnUtc = DateTime.UtcNow
            };

            // Make this the default address book if none exist
            var existingBooks = await _addressBookRepository.GetByUserIdAsync(userId, cancellationToken);
            // A user with zero books gets this one marked default, so the first book created is
            // always the default one.
            if (!existingBooks.Any())
            {
                addressBook.IsDefault = true;
            }

            var success = await _addressBookRepository.CreateAsync(addressBook, cancellationToken);

            if (success)
            {
                _logger.LogInformation("Created address book {AddressBookId} for user {UserId}",
                    addressBook.Id, userId);
                return addressBook;
            }

            _logger.LogError("Failed to create address book {Name} for user {UserId}", name, userId);
            // A false result from the repository and an exception both give null to the caller.
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create address book {Name} for user {UserId}", name, userId);
            return null;
        }
    }

    public async Task<bool> UpdateAddressBookAsync(string addressBookId, string userId,
        AddressBook updatedAddressBook, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Updating address book {AddressBookId} for user {UserId}", addressBookId, userId);

            // Verify ownership
            var existingAddressBook = await GetAddressBookAsync(addressBookId, userId, cancellationToken);
            if (existingAddressBook == null)
            {
                return false;
            }

            // Update properties
            existingAddressBook.Name = updatedAddressBook.Name;
            // Only these display and settings fields are copied; Id, UserId, IsDefault and
            // CreatedOnUtc stay as stored, so an update cannot move a book to another user or
            // change which book is default.
            existingAddressBook.Description = updatedAddressBook.Description;
            existingAddressBook.Color = updatedAddressBook.Color;
            existingAddressBook.IsPublic = updatedAddressBook.IsPublic;
            existingAddressBook.IsReadOnly = updatedAddressBook.IsReadOnly;
            existingAddressBook.Settings = updatedAddressBook.Settings;

            var success = await _addressBookRepository.UpdateAsync(existingAddressBook, cancellationToken);

            if (success)
            {
                _logger.LogInformation("Updated address book {AddressBookId} for user {UserId}",
                    addressBookId, userId);
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update address book {AddressBookId} for user {UserId}", addressBookId,
                userId);
            return false;
        }
    }

    public async Task<bool> DeleteAddressBookAsync(string addressBookId, string userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Deleting address book {AddressBookId} for user {UserId}", addressBookId, userId);

            // Verify ownership
            var addressBook = await GetAddressBookAsync(addressBookId, userId, cancellationToken);
            if (addressBook == null)
            {
                return false;
            }

            // Prevent deletion of default address book if it's the only one
            if (addressBook.IsDefault)
            {
                // A default book is refused only when it is the user's only book; with two or more
                // books it can be deleted, and nothing here reassigns the default flag to another
                // book.
                var userBooks = await _addressBookRepository.GetByUserIdAsync(userId, cancellationToken);
                if (userBooks.Count == 1)
                {
                    _logger.LogWarning("Cannot delete the only address book for user {UserId}", userId);
                    return false;
                }
            }

            // Contacts are removed one at a time before the book itself, and their delete results
            // are not checked. An exception part-way leaves the earlier contacts deleted and the
            // book in place, and the method returns false.
            foreach (var contact in await _contactRepository.GetByAddressBookIdAsync(addressBookId, cancellationToken))
                await _contactRepository.DeleteAsync(contact.Id.ToString(), cancellationToken);
            var success = await _addressBookRepository.DeleteAsync(addressBookId, cancellationToken);

            if (success)
            {
                _logger.LogInformation("Deleted address book {AddressBookId} for user {UserId}",
                    addressBookId, userId);
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete address book {AddressBookId} for user {UserId}", addressBookId,
                userId);
            return false;
        }
    }

    // === Contact Management ===

    public async Task<List<Contact>> GetAddressBookContactsAsync(string addressBookId, string userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Getting contacts for address book {AddressBookId}", addressBookId);

            // Verify ownership
            var addressBook = await GetAddressBookAsync(addressBookId, userId, cancellationToken);
            if (addressBook == null)
            {
                // An empty list here means either a book the user does not own or a book that does
                // not exist.
                return new List<Contact>();
            }

            return await _contactRepository.GetByAddressBookIdAsync(addressBookId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get contacts for address book {AddressBookId}", addressBookId);
            return new List<Contact>();
        }
    }

    public async Task<List<Contact>> SearchContactsAsync(string addressBookId, string userId, string searchTerm,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Searching contacts in address book {AddressBookId} for term {SearchTerm}",
                addressBookId, searchTerm);

            // Verify ownership
            var addressBook = await GetAddressBookAsync(addressBookId, userId, cancellationToken);
            if (addressBook == null)
            {
                return new List<Contact>();
            }

            // What counts as a match is decided by the repository; this method only adds the
            // ownership gate.
            return await _contactRepository.SearchContactsAsync(addressBookId, searchTerm, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to search contacts in address book {AddressBookId}", addressBookId);
            return new List<Contact>();
        }
    }

    public async Task<Contact> GetContactAsync(string contactId, string userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Getting contact {ContactId}", contactId);

            var contact = await _contactRepository.GetByIdAsync(contactId, cancellationToken);
            if (contact == null)
            {
                return null;
            }

            // For contacts in address books, verify address book ownership
            if (contact.AddressBookId != null)
            {
                // A contact inside an address book is authorized by the book's owner, not by its
                // own UserId. For example, a contact whose UserId is user A but which sits in user
                // B's book is returned to B and refused to A.
                var addressBook = await GetAddressBookAsync(contact.AddressBookId.Value.ToString(), userId, cancellationToken);
                if (addressBook == null)
                {
                    _logger.LogWarning("User {UserId} attempted to access contact {ContactId} in address book they don't own",
                        userId, contactId);
                    return null;
                }
            }
            // For direct contacts, verify contact ownership
            else if (contact.UserId.ToString() != userId)
            {
                _logger.LogWarning("User {UserId} attempted to access contact {ContactId} owned by {OwnerId}",
                    userId, contactId, contact.UserId);
                return null;
            }

            return contact;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get contact {ContactId}", contactId);
            return null;
        }
    }

    public async Task<Contact> CreateContactAsync(string addressBookId, string userId, Contact contact,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Creating contact {Email} in address book {AddressBookId}", contact.Email, addressBookId);

            // Verify address book ownership
            var addressBook = await GetAddressBookAsync(addressBookId, userId, cancellationToken);
            // Creation is refused for a book the user does not own; the caller gets null, as with
            // a failed insert.
            if (addressBook == null)
            {
                return null;
            }

            // Set contact properties
            contact.UserId = new DbObjectId(userId);
            contact.AddressBookId = new DbObjectId(addressBookId);

            var success = await _contactRepository.CreateAsync(contact, cancellationToken);

            if (success)
            {
                _logger.LogInformation("Created contact {ContactId} in address book {AddressBookId}",
                    contact.Id, addressBookId);
                return contact;
            }

            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create contact in address book {AddressBookId}", addressBookId);
            return null;
        }
    }

    public async Task<bool> UpdateContactAsync(string contactId, string userId, Contact updatedContact,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Updating contact {ContactId}", contactId);

            // Verify ownership
            var existingContact = await GetContactAsync(contactId, userId, cancellationToken);
            if (existingContact == null)
            {
                return false;
            }

            // Update properties
            existingContact.FirstName = updatedContact.FirstName;
            existingContact.LastName = updatedContact.LastName;
            existingContact.Email = updatedContact.Email;
            existingContact.Phone = updatedContact.Phone;
            existingContact.Company = updatedContact.Company;
            existingContact.Title = updatedContact.Title;
            existingContact.Address = updatedContact.Address;
            existingContact.City = updatedContact.City;
            existingContact.State = updatedContact.State;
            existingContact.PostalCode = updatedContact.PostalCode;
            existingContact.Country = updatedContact.Country;
            existingContact.Website = updatedContact.Website;
            existingContact.Notes = updatedContact.Notes;
            existingContact.VcardData = updatedContact.VcardData;
            existingContact.IsFavorite = updatedContact.IsFavorite;
            existingContact.IsBlocked = updatedContact.IsBlocked;
            existingContact.Tags = updatedContact.Tags;
            existingContact.CustomFields = updatedContact.CustomFields;
            existingContact.Photo = updatedContact.Photo;
            existingContact.PhotoUrl = updatedContact.PhotoUrl;
            existingContact.LastModified = DateTime.UtcNow;

            var success = await _contactRepository.UpdateAsync(existingContact, cancellationToken);

            if (success)
            {
                _logger.LogInformation("Updated contact {ContactId}", contactId);
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update contact {ContactId}", contactId);
            return false;
        }
    }

    public async Task<bool> DeleteContactAsync(string contactId, string userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Deleting contact {ContactId}", contactId);

            // Verify ownership
            var contact = await GetContactAsync(contactId, userId, cancellationToken);
            if (contact == null)
            {
                return false;
            }

            var success = await _contactRepository.DeleteAsync(contactId, cancellationToken);

            if (success)
            {
                _logger.LogInformation("Deleted contact {ContactId}", contactId);
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete contact {ContactId}", contactId);
            return false;
        }
    }

    // === VCard Management ===

    public async Task<string> GetAddressBookAsVCardAsync(string addressBookId, string userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Getting address book {AddressBookId} as vCard format", addressBookId);

            // Verify ownership
            var addressBook = await GetAddressBookAsync(addressBookId, userId, cancellationToken);
            if (addressBook == null)
            {
                return string.Empty;
            }

            // Ownership is checked again inside GetAddressBookContactsAsync; a book with no
            // contacts yields an empty string, just like a foreign or missing book.
            var contacts = await GetAddressBookContactsAsync(addressBookId, userId, cancellationToken);

            var vCardBuilder = new System.Text.StringBuilder();

            foreach (var contact in contacts)
            {
                var vCard = ConvertToVCard(contact);
                // Each card already ends with END:VCARD and a line break, so cards are joined with
                // no separator.
                vCardBuilder.Append(vCard);
            }

            return vCardBuilder.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get address book {AddressBookId} as vCard", addressBookId);
            return string.Empty;
        }
    }

    public async Task<Contact> CreateContactFromVCardAsync(string addressBookId, string userId, string vCardData,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Creating contact from vCard data in address book {AddressBookId}", addressBookId);

            // Parse vCard and convert to contact
            var contact = ConvertFromVCard(vCardData);
            contact.VcardData = vCardData;

            return await CreateContactAsync(addressBookId, userId, contact, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create contact from vCard data in address book {AddressBookId}",
                addressBookId);
            return null;
        }
    }

    // === Private Helper Methods ===

    private Contact ConvertFromVCard(string vCardData)
    {
        // This is a simplified vCard parser
        var contact = new Contact();

        try
        {
            // Parse basic vCard fields
            var lines = vCardData.Split('\n', StringSplitOptions.RemoveEmptyEntries);

            foreach (var line in lines)
            {
                // FN is used only while LastName is still null. After an N line, or after one FN
                // line (which sets LastName to at least an empty string), later FN lines are
                // skipped. For example, "FN:Ann Lee Ray" gives FirstName "Ann" and LastName "Lee
                // Ray", and "FN:Cher" gives "Cher" and "".
                if (line.StartsWith("FN:") && contact.LastName == null) // the structured name N wins
                {
                    // Full name
                    var fullName = line.Substring(3).Trim();
                    var nameParts = fullName.Split(' ', 2);
                    contact.FirstName = nameParts.Length > 0 ? nameParts[0] : string.Empty;
                    contact.LastName = nameParts.Length > 1 ? nameParts[1] : string.Empty;
                }
                else if (line.StartsWith("N:") || line.StartsWith("N;"))
                {
                    // Structured name: family;given;...
                    var name = line.Substring(line.IndexOf(':') + 1).Trim().Split(';');
                    contact.LastName = name[0];
                    contact.FirstName = name.Length > 1 ? name[1] : string.Empty;
                }
                else if (line.StartsWith("EMAIL:") || line.StartsWith("EMAIL;"))
                {
                    // Parameter forms such as "EMAIL;TYPE=work:" are accepted here and for TEL,
                    // but ORG, TITLE, URL, NOTE and UID match only their bare "NAME:" form.
                    contact.Email = line.Substring(line.IndexOf(':') + 1).Trim();
                }
                else if (line.StartsWith("TEL:") || line.StartsWith("TEL;"))
                {
                    contact.Phone = line.Substring(line.IndexOf(':') + 1).Trim();
                }
                else if (line.StartsWith("ORG:"))
                {
                    contact.Company = line.Substring(4).Trim();
                }
                else if (line.StartsWith("TITLE:"))
                {
                    contact.Title = line.Substring(6).Trim();
                }
                else if (line.StartsWith("ADR:") || line.StartsWith("ADR;"))
                {
                    // Address parsing - simplified
                    var addr = line.Substring(line.IndexOf(':') + 1).TrimEnd('\r').Split(';');
                    if (addr.Length > 2) contact.Address = addr[2];
                    if (addr.Length > 3) contact.City = addr[3];
                    if (addr.Length > 4) contact.State = addr[4];
                    if (addr.Length > 5) contact.PostalCode = addr[5];
                    if (addr.Length > 6) contact.Country = addr[6];
                }
                else if (line.StartsWith("URL:"))
                {
                    contact.Website = line.Substring(4).Trim();
                }
                else if (line.StartsWith("NOTE:"))
                {
                    contact.Notes = line.Substring(5).Trim();
                }
                else if (line.StartsWith("UID:"))
                {
                    contact.Uid = line.Substring(4).Trim();
                }
            }

            // This is reached only if the loop finishes. After an exception the partly filled
            // contact is returned with CreatedOnUtc left unset.
            contact.CreatedOnUtc = DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to parse vCard data, using defaults");
        }

        return contact;
    }

    private string ConvertToVCard(Contact contact)
    {
        var vCardBuilder = new System.Text.StringBuilder();

        vCardBuilder.AppendLine("BEGIN:VCARD");
        // Output always starts with BEGIN, VERSION and UID lines and ends with END, even for a
        // contact with no other fields.
        vCardBuilder.AppendLine("VERSION:3.0");

        // Use existing UID if available, otherwise generate from ID
        if (!string.IsNullOrEmpty(contact.Uid))
        {
            vCardBuilder.AppendLine($"UID:{contact.Uid}");
        }
        else
        {
            // Without a stored Uid the contact Id is used, so the same contact keeps the same UID
            // across exports.
            vCardBuilder.AppendLine($"UID:{contact.Id}");
        }

        // Structured name (required) and full name
        vCardBuilder.AppendLine($"N:{contact.LastName};{contact.FirstName};;;");
        var fullName = $"{contact.FirstName} {contact.LastName}".Trim();
        if (!string.IsNullOrEmpty(fullName))
            vCardBuilder.AppendLine($"FN:{fullName}");

        // Email
        if (!string.IsNullOrEmpty(contact.Email))
            vCardBuilder.AppendLine($"EMAIL:{contact.Email}");

        // Phone
        if (!string.IsNullOrEmpty(contact.Phone))
            vCardBuilder.AppendLine($"TEL:{contact.Phone}");

        // Company
        if (!string.IsNullOrEmpty(contact.Company))
            vCardBuilder.AppendLine($"ORG:{contact.Company}");

        // Title
        if (!string.IsNullOrEmpty(contact.Title))
            vCardBuilder.AppendLine($"TITLE:{contact.Title}");

        // Website
        if (!string.IsNullOrEmpty(contact.Website))
            vCardBuilder.AppendLine($"URL:{contact.Website}");

        // Notes
        if (!string.IsNullOrEmpty(contact.Notes))
            vCardBuilder.AppendLine($"NOTE:{contact.Notes}");

        // Address
        if (!string.IsNullOrEmpty(contact.Address) || !string.IsNullOrEmpty(contact.City) ||
            !string.IsNullOrEmpty(contact.State) || !string.IsNullOrEmpty(contact.PostalCode) ||
            !string.IsNullOrEmpty(contact.Country))
        {
            // The two leading empty components put the street at index 2, which is where
            // ConvertFromVCard reads it back. Null parts become empty strings so the positions
            // stay fixed.
            vCardBuilder.AppendLine($"ADR:;;{contact.Address ?? ""};{contact.City ?? ""};{contact.State ?? ""};{contact.PostalCode ?? ""};{contact.Country ?? ""}");
        }

        // Revision
        vCardBuilder.AppendLine($"REV:{contact.LastModified?.ToString("yyyyMMddTHHmmssZ") ?? contact.CreatedOnUtc.ToString("yyyyMMddTHHmmssZ")}");

        vCardBuilder.AppendLine("END:VCARD");

        return vCardBuilder.ToString();
    }

    // === Public Utility Methods ===

    public async Task<int> GetContactCountAsync(string addressBookId, string userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var addressBook = await GetAddressBookAsync(addressBookId, userId, cancellationToken);
            if (addressBook == null)
            {
                // Zero is returned for a foreign book, a missing book or an error, which looks the
                // same as an empty book.
                return 0;
            }

            return await _contactRepository.GetContactCountAsync(addressBookId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get contact count for address book {AddressBookId}", addressBookId);
            return 0;
        }
    }

    public async Task<List<Contact>> GetContactsByEmailAsync(string email, string userId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Getting contacts by email {Email} for user {UserId}", email, userId);
            // No address-book ownership check is made here; scoping to the caller rests on the
            // userId passed to the repository.
            return await _contactRepository.GetContactsByEmailAsync(email, userId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get contacts by email {Email} for user {UserId}", email, userId);
            return new List<Contact>();
        }
    }
}
