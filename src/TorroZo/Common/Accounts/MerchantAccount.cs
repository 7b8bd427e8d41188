using TorroZo.Data;

namespace TorroZo.Common.Accounts;

/// <summary>
/// A merchant's account of the legacy generation, known by its legacy id
/// </summary>
[DbCollection("merchantAccounts")]
public class MerchantAccount : BaseEntity
{
    public long LegacyId { get; set; }
    public string? Name { get; set; }
    public long DefaultSalesChannelId { get; set; }
}
