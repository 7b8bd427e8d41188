using TorroZo.Common.Accounts;

namespace TorroZo.Data.Repositories.Accounts;

/// <summary>
/// Legacy merchant accounts
/// </summary>
public class MerchantRepository
{
    private readonly DbCentre _dbCentre;

    public MerchantRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The account with the given legacy id</summary>
    public async Task<MerchantAccount> GetMerchantAccountAsync(long merchantId) =>
        await _dbCentre.GetQuery<MerchantAccount>().Where(m => m.LegacyId == merchantId).FirstOrDefaultAsync();
}
