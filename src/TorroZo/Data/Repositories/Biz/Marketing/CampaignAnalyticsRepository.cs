using TorroZo.Common.Biz.Marketing;

namespace TorroZo.Data.Repositories.Biz.Marketing;

/// <summary>
/// The measured results of a merchant's campaigns, one record per campaign and period (written by the sending side)
/// </summary>
public class CampaignAnalyticsRepository
{
    private readonly DbCentre _dbCentre;

    public CampaignAnalyticsRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The campaign's latest record (the one whose period ends last); null when there is none</summary>
    public Task<CampaignAnalytics?> GetByCampaignIdAsync(DbObjectId campaignId, DbObjectId merchantId) =>
        _dbCentre.GetQuery<CampaignAnalytics>().Where(a => a.CampaignId == campaignId && a.OwnerMerchantId == merchantId)
            .OrderByDescending(a => a.PeriodEndUtc).FirstOrDefaultAsync();

    /// <summary>Every record of the merchant's campaigns among the ids, by period</summary>
    public Task<List<CampaignAnalytics>> GetByCampaignIdsAsync(List<DbObjectId> campaignIds, DbObjectId merchantId) =>
        _dbCentre.GetQuery<CampaignAnalytics>().Where(a => a.OwnerMerchantId == merchantId && campaignIds.Contains(a.CampaignId))
            .OrderBy(a => a.PeriodStartUtc).ToListAsync();

    /// <summary>The merchant's records whose period overlaps start..end (each bound optional, both inclusive)</summary>
    public Task<List<CampaignAnalytics>> GetByMerchantAsync(DbObjectId merchantId, DateTime? start, DateTime? end)
    {
        var query = _dbCentre.GetQuery<CampaignAnalytics>().Where(a => a.OwnerMerchantId == merchantId);
        if (start is { } from)
            query.Where(a => a.PeriodEndUtc >= from);
        if (end is { } to)
            query.Where(a => a.PeriodStartUtc <= to);
        return query.OrderBy(a => a.PeriodStartUtc).ToListAsync();
    }
}
