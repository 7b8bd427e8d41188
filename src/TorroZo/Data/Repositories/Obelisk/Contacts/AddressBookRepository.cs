using TorroZo.Common.Obelisk.Contacts;

namespace TorroZo.Data.Repositories.Obelisk.Contacts;

/// <summary>
/// Address books by id and by owner
/// </summary>
public class AddressBookRepository
{
    private readonly DbCentre _dbCentre;

    public AddressBookRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public Task<List<AddressBook>> GetByUserIdAsync(string userId, CancellationToken cancellationToken = default)
    {
        var owner = new DbObjectId(userId);
        return _dbCentre.GetQuery<AddressBook>().Where(b => b.UserId == owner).OrderBy(b => b.Id).ToListAsync();
    }

    public Task<AddressBook?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        var bookId = new DbObjectId(id);
        return _dbCentre.GetQuery<AddressBook>().Where(b => b.Id == bookId).FirstOrDefaultAsync()!;
    }

    /// <summary>Inserts the address book; its Id is set by the insert</summary>
    public async Task<bool> CreateAsync(AddressBook addressBook, CancellationToken cancellationToken = default)
    {
        if (addressBook.CreatedOnUtc == default)
            addressBook.CreatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<AddressBook>().InsertOneAsync(addressBook);
        return true;
    }

    public Task<bool> UpdateAsync(AddressBook addressBook, CancellationToken cancellationToken = default) =>
        _dbCentre.GetQuery<AddressBook>().Where(b => b.Id == addressBook.Id).UpdateOneAsync(addressBook);

    public Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        var bookId = new DbObjectId(id);
        return _dbCentre.GetQuery<AddressBook>().Where(b => b.Id == bookId).DeleteOneAsync();
    }
}
