/*
 * Stores and reads addresses through DbCentre, each call building a fresh query. Lookups by
 * contact, customer, or owner and purpose also filter by merchant and list oldest first. Get, save
 * and delete by id alone do not check the merchant.
 */
using TorroZo.Common.Directory;

namespace TorroZo.Data.Repositories.Directory;

/// <summary>
/// Addresses of a merchant's contacts, customers and other owners
/// </summary>
public class AddressRepository
{
    private readonly DbCentre _dbCentre;

    public AddressRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public Task<Address?> GetByIdAsync(DbObjectId id) =>
        _dbCentre.GetQuery<Address>().Where(a => a.Id == id).FirstOrDefaultAsync();

    /// <summary>True when the address exists and belongs to the merchant</summary>
    public Task<bool> ExistsAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<Address>().Where(a => a.Id == id && a.OwnerMerchantId == merchantId).AnyAsync();

    public Task<List<Address>> GetByContactIdAsync(DbObjectId contactId, DbObjectId merchantId) =>
        _dbCentre.GetQuery<Address>().Where(a => a.ContactId == contactId && a.OwnerMerchantId == merchantId)
            .OrderBy(a => a.CreatedOnUtc).ToListAsync();

    public Task<List<Address>> GetByCustomerIdAsync(DbObjectId customerId, DbObjectId merchantId) =>
        _dbCentre.GetQuery<Address>().Where(a => a.CustomerId == customerId && a.OwnerMerchantId == merchantId)
            .OrderBy(a => a.CreatedOnUtc).ToListAsync();

    /// <summary>
    /// Matches on OwnerId, not ContactId or CustomerId, so it works for any kind of owner; all
    /// three conditions must hold.
    /// </summary>
    public Task<List<Address>> GetByPurposeAsync(DbObjectId ownerId, AddressPurpose purpose, DbObjectId merchantId) =>
        _dbCentre.GetQuery<Address>()
            .Where(a => a.OwnerId == ownerId && a.AddressPurpose == purpose && a.OwnerMerchantId == merchantId)
            .OrderBy(a => a.CreatedOnUtc).ToListAsync();

    public async Task<Address> CreateAsync(Address address)
    {
        // A creation time the caller already set is kept; only the default value is replaced with
        // now.
        if (address.CreatedOnUtc == default)
            address.CreatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<Address>().InsertOneAsync(address);
    }

    /// <summary>Writes the whole address over the stored one; null when there is none with its id</summary>
    public async Task<Address?> SaveAsync(Address address)
    {
        address.UpdatedOnUtc = DateTime.UtcNow;
        // UpdatedOnUtc is set on the passed object before the write, so the caller sees the new
        // time even when nothing matched and null is returned.
        return await _dbCentre.GetQuery<Address>().Where(a => a.Id == address.Id).UpdateOneAsync(address) ? address : null;
    }

    public Task<bool> DeleteAsync(DbObjectId id) =>
        _dbCentre.GetQuery<Address>().Where(a => a.Id == id).DeleteOneAsync();
}
