using TorroZo.Data;

namespace TorroZo.Common.Directory;

/// <summary>
/// A postal address of a merchant's contact or customer; also held inside sales orders
/// </summary>
[DbCollection("addresses")]
public class Address : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    /// <summary>The contact, customer or other record the address belongs to</summary>
    public DbObjectId? OwnerId { get; set; }
    public DbObjectId? ContactId { get; set; }
    public DbObjectId? CustomerId { get; set; }
    public AddressPurpose AddressPurpose { get; set; }
    public string? Name { get; set; }
    public string? ContactFullName { get; set; }
    public string? ContactFirstName { get; set; }
    public string? ContactMiddleName { get; set; }
    public string? ContactLastName { get; set; }
    public string? ContactPhoneNumber { get; set; }
    public string? ContactEmail { get; set; }
    public string? AddressLine1 { get; set; }
    public string? AddressLine2 { get; set; }
    public string? AddressLine3 { get; set; }
    public string? TownCity { get; set; }
    public string? ZipPostcode { get; set; }
    public string? StateProvince { get; set; }
    public string? Country { get; set; }
}
