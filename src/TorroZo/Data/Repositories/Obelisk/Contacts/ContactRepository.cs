using TorroZo.Common.Obelisk.Contacts;

namespace TorroZo.Data.Repositories.Obelisk.Contacts;

/// <summary>
/// Contacts of address books (not the accounts area's contacts)
/// </summary>
public class ContactRepository
{
    private readonly DbCentre _dbCentre;

    public ContactRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public Task<List<Contact>> GetByAddressBookIdAsync(string addressBookId, CancellationToken cancellationToken = default)
    {
        DbObjectId? book = new DbObjectId(addressBookId);
        return _dbCentre.GetQuery<Contact>().Where(c => c.AddressBookId == book).OrderBy(c => c.Id).ToListAsync();
    }

    /// <summary>Contacts of the book whose name, e-mail, phone or company contains the term (any case)</summary>
    public async Task<List<Contact>> SearchContactsAsync(string addressBookId, string searchTerm, CancellationToken cancellationToken = default)
    {
        var term = searchTerm ?? string.Empty;
        return (await GetByAddressBookIdAsync(addressBookId, cancellationToken))
            .Where(c => new[] { c.FirstName, c.LastName, $"{c.FirstName} {c.LastName}", c.Email, c.Phone, c.Company }
                .Any(v => v != null && v.Contains(term, StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    public Task<Contact?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        var contactId = new DbObjectId(id);
        return _dbCentre.GetQuery<Contact>().Where(c => c.Id == contactId).FirstOrDefaultAsync()!;
    }

    /// <summary>Inserts the contact; its Id is set by the insert</summary>
    public async Task<bool> CreateAsync(Contact contact, CancellationToken cancellationToken = default)
    {
        if (contact.CreatedOnUtc == default)
            contact.CreatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<Contact>().InsertOneAsync(contact);
        return true;
    }

    public Task<bool> UpdateAsync(Contact contact, CancellationToken cancellationToken = default) =>
        _dbCentre.GetQuery<Contact>().Where(c => c.Id == contact.Id).UpdateOneAsync(contact);

    public Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        var contactId = new DbObjectId(id);
        return _dbCentre.GetQuery<Contact>().Where(c => c.Id == contactId).DeleteOneAsync();
    }

    public async Task<int> GetContactCountAsync(string addressBookId, CancellationToken cancellationToken = default)
    {
        DbObjectId? book = new DbObjectId(addressBookId);
        return (int)await _dbCentre.GetQuery<Contact>().Where(c => c.AddressBookId == book).CountAsync();
    }

    /// <summary>The user's contacts with this e-mail address (any case)</summary>
    public async Task<List<Contact>> GetContactsByEmailAsync(string email, string userId, CancellationToken cancellationToken = default)
    {
        var owner = new DbObjectId(userId);
        return (await _dbCentre.GetQuery<Contact>().Where(c => c.UserId == owner).ToListAsync())
            .Where(c => string.Equals(c.Email, email, StringComparison.OrdinalIgnoreCase)).ToList();
    }
}
