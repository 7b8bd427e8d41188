using TorroZo.Data;

namespace TorroZo.Common.Core.Accounts;

/// <summary>
/// How many numbers of one kind of document a merchant has been given in one reset period (the key names all three)
/// </summary>
[DbCollection("core_number_sequences")]
public class NumberSequence : BaseEntity
{
    public DbObjectId MerchantId { get; set; }
    public string Key { get; set; } = string.Empty;
    public int LastNumber { get; set; }
}
