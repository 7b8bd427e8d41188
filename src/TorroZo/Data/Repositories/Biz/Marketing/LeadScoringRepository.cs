using TorroZo.Common.Biz.Marketing;

namespace TorroZo.Data.Repositories.Biz.Marketing;

/// <summary>
/// A merchant's lead scores, lead-scoring rules and lead-nurturing campaigns
/// </summary>
public class LeadScoringRepository
{
    private readonly DbCentre _dbCentre;

    public LeadScoringRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public Task<LeadScore?> GetLeadScoreAsync(DbObjectId leadId, DbObjectId merchantId) =>
        _dbCentre.GetQuery<LeadScore>().Where(s => s.LeadId == leadId && s.OwnerMerchantId == merchantId).FirstOrDefaultAsync();

    /// <summary>Stores the score, a new one (no Id yet) or over the stored one with its Id</summary>
    public async Task<LeadScore> CreateOrUpdateLeadScoreAsync(LeadScore score)
    {
        if (score.Id.IsEmpty)
        {
            score.Id = DbObjectId.NewId();
            score.CreatedOnUtc = DateTime.UtcNow;
        }
        else
            score.UpdatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<LeadScore>().ReplaceAsync(score);
        return score;
    }

    /// <summary>Stores a new rule and returns it with its Id</summary>
    public Task<LeadScoringRule> CreateRuleAsync(LeadScoringRule rule)
    {
        if (rule.CreatedOnUtc == default)
            rule.CreatedOnUtc = DateTime.UtcNow;
        return _dbCentre.GetQuery<LeadScoringRule>().InsertOneAsync(rule);
    }

    /// <summary>Writes the whole rule over the stored one of its merchant</summary>
    public async Task<LeadScoringRule> UpdateRuleAsync(LeadScoringRule rule)
    {
        rule.UpdatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<LeadScoringRule>().Where(r => r.Id == rule.Id && r.OwnerMerchantId == rule.OwnerMerchantId)
            .UpdateOneAsync(rule);
        return rule;
    }

    public Task<LeadScoringRule?> GetRuleByIdAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<LeadScoringRule>().Where(r => r.Id == id && r.OwnerMerchantId == merchantId).FirstOrDefaultAsync();

    /// <summary>
    /// The merchant's rules of a category, active or not; highest priority first, pages counted from 1 (pageSize &lt;= 0:
    /// all); the count is of every match
    /// </summary>
    public async Task<(List<LeadScoringRule> Rules, int TotalCount)> ListRulesAsync(DbObjectId merchantId,
        LeadScoringCategory? category, bool? isActive, int page, int pageSize)
    {
        TorroZo.Restme.MongoDb.MongoQuery<LeadScoringRule> Filtered()
        {
            var q = _dbCentre.GetQuery<LeadScoringRule>().Where(r => r.OwnerMerchantId == merchantId);
            if (category is { } c)
                q.Where(r => r.Category == c);
            if (isActive is { } active)
                q.Where(r => r.IsActive == active);
            return q;
        }

        var total = (int)await Filtered().CountAsync();
        var query = Filtered().OrderByDescending(r => r.Priority).OrderBy(r => r.CreatedOnUtc).OrderBy(r => r.Id);
        if (pageSize > 0)
            query.Skip((Math.Max(1, page) - 1) * pageSize).Take(pageSize);
        return (await query.ToListAsync(), total);
    }

    /// <summary>Stores a new nurturing campaign and returns it with its Id</summary>
    public Task<LeadNurturingCampaign> CreateCampaignAsync(LeadNurturingCampaign campaign)
    {
        if (campaign.CreatedOnUtc == default)
            campaign.CreatedOnUtc = DateTime.UtcNow;
        return _dbCentre.GetQuery<LeadNurturingCampaign>().InsertOneAsync(campaign);
    }

    /// <summary>The merchant's nurturing campaigns of a status; newest first, pages counted from 1 (pageSize &lt;= 0: all)</summary>
    public async Task<(List<LeadNurturingCampaign> Campaigns, int TotalCount)> ListCampaignsAsync(DbObjectId merchantId,
        CampaignStatus? status, int page, int pageSize)
    {
        TorroZo.Restme.MongoDb.MongoQuery<LeadNurturingCampaign> Filtered()
        {
            var q = _dbCentre.GetQuery<LeadNurturingCampaign>().Where(c => c.OwnerMerchantId == merchantId);
            if (status is { } s)
                q.Where(c => c.Status == s);
            return q;
        }

        var total = (int)await Filtered().CountAsync();
        var query = Filtered().OrderByDescending(c => c.CreatedOnUtc).OrderByDescending(c => c.Id);
        if (pageSize > 0)
            query.Skip((Math.Max(1, page) - 1) * pageSize).Take(pageSize);
        return (await query.ToListAsync(), total);
    }

    public Task<LeadNurturingCampaign?> GetCampaignByIdAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<LeadNurturingCampaign>().Where(c => c.Id == id && c.OwnerMerchantId == merchantId).FirstOrDefaultAsync();

    /// <summary>Writes the whole campaign over the stored one of its merchant; null when there is none</summary>
    public async Task<LeadNurturingCampaign?> UpdateCampaignAsync(LeadNurturingCampaign campaign)
    {
        campaign.UpdatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<LeadNurturingCampaign>()
            .Where(c => c.Id == campaign.Id && c.OwnerMerchantId == campaign.OwnerMerchantId).UpdateOneAsync(campaign) ? campaign : null;
    }
}
