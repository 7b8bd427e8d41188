/*
 * Wraps the address repository so that every call is scoped to the caller's merchant id. Reads,
 * updates and deletes refuse addresses owned by another merchant. Single-id lookups fetch the
 * record first and compare its OwnerMerchantId, while list queries hand the merchant id to the
 * repository. Create stamps the owner and the creation time before saving. Update copies the
 * editable fields onto the stored record, so system fields keep their stored values.
 */
using TorroZo.Common.Directory;
using TorroZo.Data.Repositories.Directory;

namespace TorroZo.Services.Directory;

/// <summary>
/// Service for managing addresses
/// </summary>
public class AddressService : IOEliteService
{
    private readonly AddressRepository _addressRepository;

    public AddressService(AddressRepository addressRepository)
    {
        _addressRepository = addressRepository;
    }

    /// <summary>
    /// Get address by ID
    /// </summary>
    public async Task<Address?> GetAddressByIdAsync(DbObjectId addressId, DbObjectId merchantId)
    {
        // The repository lookup is by id alone, so ownership has to be checked here; an address of
        // another merchant is returned as null, exactly like a missing one.
        var address = await _addressRepository.GetByIdAsync(addressId);
        
        // Security: Verify merchant ownership
        if (address == null || address.OwnerMerchantId != merchantId)
        {
            return null;
        }
        
        return address;
    }

    /// <summary>
    /// Get all addresses for a contact
    /// </summary>
    public async Task<List<Address>> GetAddressesByContactIdAsync(DbObjectId contactId, DbObjectId merchantId)
    {
        return await _addressRepository.GetByContactIdAsync(contactId, merchantId);
    }

    /// <summary>
    /// Get all addresses for a customer
    /// </summary>
    public async Task<List<Address>> GetAddressesByCustomerIdAsync(DbObjectId customerId, DbObjectId merchantId)
    {
        return await _addressRepository.GetByCustomerIdAsync(customerId, merchantId);
    }

    /// <summary>
    /// Get addresses by purpose
    /// </summary>
    public async Task<List<Address>> GetAddressesByPurposeAsync(
        DbObjectId ownerId,
        AddressPurpose purpose,
        DbObjectId merchantId)
    {
        return await _addressRepository.GetByPurposeAsync(ownerId, purpose, merchantId);
    }

    /// <summary>
    /// Create a new address
    /// </summary>
    public async Task<Address> CreateAddressAsync(Address address, DbObjectId merchantId)
    {
        // Set system fields
        address.OwnerMerchantId = merchantId;
        // The owner comes from the argument, so any OwnerMerchantId already on the incoming object
        // is overwritten.
        address.CreatedOnUtc = DateTime.UtcNow;
        
        return await _addressRepository.CreateAsync(address);
    }

    /// <summary>
    /// Update an existing address
    /// </summary>
    public async Task<Address?> UpdateAddressAsync(DbObjectId addressId, Address updates, DbObjectId merchantId)
    {
        // Same ownership gate as GetAddressByIdAsync: null means either not found or owned by
        // another merchant, and nothing is saved in either case.
        var address = await _addressRepository.GetByIdAsync(addressId);
        
        if (address == null || address.OwnerMerchantId != merchantId)
        {
            return null;
        }
        
        // Update fields
        address.Name = updates.Name;
        // Every editable field is copied unconditionally, so a null value in updates clears the
        // stored value; Id, OwnerMerchantId and CreatedOnUtc stay as stored.
        address.ContactFullName = updates.ContactFullName;
        address.ContactFirstName = updates.ContactFirstName;
        address.ContactMiddleName = updates.ContactMiddleName;
        address.ContactLastName = updates.ContactLastName;
        address.ContactPhoneNumber = updates.ContactPhoneNumber;
        address.ContactEmail = updates.ContactEmail;
        address.AddressLine1 = updates.AddressLine1;
        address.AddressLine2 = updates.AddressLine2;
        address.AddressLine3 = updates.AddressLine3;
        address.TownCity = updates.TownCity;
        address.ZipPostcode = updates.ZipPostcode;
        address.StateProvince = updates.StateProvince;
        address.Country = updates.Country;
        address.AddressPurpose = updates.AddressPurpose;
        
        return await _addressRepository.SaveAsync(address);
    }

    /// <summary>
    /// Delete an address
    /// </summary>
    public async Task<bool> DeleteAddressAsync(DbObjectId addressId, DbObjectId merchantId)
    {
        // The existence check takes the merchant id while the delete takes only the address id, so
        // merchant scoping for deletes comes from this check; false covers both missing and
        // foreign addresses.
        var exists = await _addressRepository.ExistsAsync(addressId, merchantId);
        if (!exists)
        {
            return false;
        }
        
        return await _addressRepository.DeleteAsync(addressId);
    }
}
