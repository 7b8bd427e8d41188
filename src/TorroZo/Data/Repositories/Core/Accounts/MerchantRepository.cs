using TorroZo.Common.Core.Accounts;

namespace TorroZo.Data.Repositories.Core.Accounts;

/// <summary>
/// Merchants of the platform (collection core_merchants)
/// </summary>
public class MerchantRepository
{
    private readonly DbCentre _dbCentre;

    public MerchantRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The merchant with the id; null when there is none</summary>
    public async Task<Merchant> GetMerchantAccountAsync(DbObjectId merchantId) =>
        await _dbCentre.GetQuery<Merchant>().Where(m => m.Id == merchantId).FirstOrDefaultAsync();

    /// <summary>Writes the whole merchant over the stored one (or inserts it)</summary>
    public async Task SaveAsync(Merchant merchant)
    {
        merchant.UpdatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<Merchant>().ReplaceAsync(merchant);
    }
}
