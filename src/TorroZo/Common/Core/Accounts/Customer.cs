using TorroZo.Data;

namespace TorroZo.Common.Core.Accounts;

/// <summary>
/// A customer of a merchant
/// </summary>
[DbCollection("core_customers")]
public class Customer : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = string.Empty;
}
