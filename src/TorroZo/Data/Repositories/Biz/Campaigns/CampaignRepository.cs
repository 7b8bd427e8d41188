using TorroZo.Common.Biz.Campaigns;

namespace TorroZo.Data.Repositories.Biz.Campaigns;

/// <summary>
/// A merchant's marketing campaigns
/// </summary>
public class CampaignRepository
{
    private readonly DbCentre _dbCentre;

    public CampaignRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>
    /// The merchant's campaigns of a channel and status, with any of the tags; newest first, pages counted from 1
    /// (pageSize &lt;= 0: all); TotalRecordsCount counts every match
    /// </summary>
    public async Task<CampaignCollection> SearchAsync(DbObjectId merchantId, CampaignChannelType? channelType,
        CampaignExecutionStatus? status, List<string>? tags, int pageNumber, int pageSize)
    {
        TorroZo.Restme.MongoDb.MongoQuery<Campaign> Filtered()
        {
            var q = _dbCentre.GetQuery<Campaign>().Where(c => c.OwnerMerchantId == merchantId);
            if (channelType is { } channel)
                q.Where(c => c.ChannelType == channel);
            if (status is { } s)
                q.Where(c => c.Status == s);
            if (tags is { Count: > 0 })
                q.Where(c => c.Tags!.Any(t => tags.Contains(t)));
            return q;
        }

        var campaigns = new CampaignCollection { TotalRecordsCount = (int)await Filtered().CountAsync() };
        var query = Filtered().OrderByDescending(c => c.CreatedOnUtc).OrderByDescending(c => c.Id);
        if (pageSize > 0)
            query.Skip((Math.Max(1, pageNumber) - 1) * pageSize).Take(pageSize);
        campaigns.AddRange(await query.ToListAsync());
        return campaigns;
    }

    public Task<Campaign?> GetByIdAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<Campaign>().Where(c => c.Id == id && c.OwnerMerchantId == merchantId).FirstOrDefaultAsync();

    /// <summary>Stores a new campaign made by the user and returns it with its Id</summary>
    public Task<Campaign> CreateAsync(Campaign campaign, DbObjectId userId)
    {
        if (campaign.CreatedOnUtc == default)
            campaign.CreatedOnUtc = DateTime.UtcNow;
        campaign.CreatedBy = userId;
        return _dbCentre.GetQuery<Campaign>().InsertOneAsync(campaign);
    }

    /// <summary>Writes the whole campaign over the stored one of its merchant, as changed by the user</summary>
    public async Task<Campaign> UpdateAsync(Campaign campaign, DbObjectId userId)
    {
        campaign.UpdatedOnUtc = DateTime.UtcNow;
        campaign.UpdatedBy = userId;
        await _dbCentre.GetQuery<Campaign>().Where(c => c.Id == campaign.Id && c.OwnerMerchantId == campaign.OwnerMerchantId)
            .UpdateOneAsync(campaign);
        return campaign;
    }

    public Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<Campaign>().Where(c => c.Id == id && c.OwnerMerchantId == merchantId).DeleteOneAsync();

    /// <summary>Sets the campaign's status and returns the campaign; null when there is none</summary>
    public async Task<Campaign?> UpdateStatusAsync(DbObjectId id, DbObjectId merchantId, CampaignExecutionStatus status, DbObjectId userId)
    {
        await _dbCentre.GetQuery<Campaign>().Where(c => c.Id == id && c.OwnerMerchantId == merchantId)
            .Set(c => c.Status, status).Set(c => c.UpdatedOnUtc, DateTime.UtcNow).Set(c => c.UpdatedBy, userId).UpdateAsync();
        return await GetByIdAsync(id, merchantId);
    }

    /// <summary>The merchant's campaigns sent to the segment, newest first</summary>
    public Task<List<Campaign>> GetBySegmentIdAsync(DbObjectId segmentId, DbObjectId merchantId) =>
        _dbCentre.GetQuery<Campaign>().Where(c => c.OwnerMerchantId == merchantId && c.SegmentIds!.Contains(segmentId))
            .OrderByDescending(c => c.CreatedOnUtc).OrderByDescending(c => c.Id).ToListAsync();
}
