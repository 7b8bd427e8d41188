using TorroZo.Common.Biz.Campaigns;

namespace TorroZo.Data.Repositories.Biz.Campaigns;

/// <summary>
/// The A/B tests of a merchant's campaigns, one per campaign
/// </summary>
public class ABTestRepository
{
    private readonly DbCentre _dbCentre;

    public ABTestRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public Task<ABTest?> GetByCampaignIdAsync(DbObjectId campaignId, DbObjectId merchantId) =>
        _dbCentre.GetQuery<ABTest>().Where(t => t.CampaignId == campaignId && t.OwnerMerchantId == merchantId).FirstOrDefaultAsync();

    /// <summary>Stores a new test made by the user and returns it with its Id</summary>
    public async Task<ABTest?> CreateAsync(ABTest abTest, DbObjectId userId)
    {
        if (abTest.CreatedOnUtc == default)
            abTest.CreatedOnUtc = DateTime.UtcNow;
        abTest.CreatedBy = userId;
        return await _dbCentre.GetQuery<ABTest>().InsertOneAsync(abTest);
    }

    /// <summary>Writes the whole test over the stored one of its merchant; null when there is none</summary>
    public async Task<ABTest?> UpdateAsync(ABTest abTest)
    {
        abTest.UpdatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<ABTest>().Where(t => t.Id == abTest.Id && t.OwnerMerchantId == abTest.OwnerMerchantId)
            .UpdateOneAsync(abTest) ? abTest : null;
    }
}
