using TorroZo.Data;

namespace TorroZo.Common.Core.Accounts;

/// <summary>
/// A person who signs in: a merchant's staff or customer contact, or platform staff (associated with the platform merchant)
/// </summary>
[DbCollection("core_contacts")]
public class Contact : BaseEntity
{
    public string PrimaryEmail { get; set; } = string.Empty;
    public string? Username { get; set; }
    public string? PhoneNumber { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public DbObjectId? OwnerMerchantId { get; set; }
    public DbObjectId? AssociatedMerchantId { get; set; }
}
