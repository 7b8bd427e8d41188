using TorroZo.Common.Biz.Marketing;

namespace TorroZo.Data.Repositories.Biz.Marketing;

/// <summary>
/// A merchant's marketing automations
/// </summary>
public class MarketingAutomationRepository
{
    private readonly DbCentre _dbCentre;

    public MarketingAutomationRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>Stores a new automation made by the user and returns it with its Id</summary>
    public async Task<MarketingAutomation?> CreateAsync(MarketingAutomation automation, DbObjectId userId)
    {
        if (automation.CreatedOnUtc == default)
            automation.CreatedOnUtc = DateTime.UtcNow;
        automation.CreatedBy = userId;
        return await _dbCentre.GetQuery<MarketingAutomation>().InsertOneAsync(automation);
    }

    /// <summary>
    /// A page (counted from 1; pageSize &lt;= 0: all) of the merchant's automations of a status and type with any of the
    /// tags; highest priority first, then newest
    /// </summary>
    public Task<List<MarketingAutomation>> GetPagedAsync(DbObjectId merchantId, int page, int pageSize,
        AutomationStatus? status, AutomationType? automationType, string[]? tags)
    {
        var query = Filtered(merchantId, status, automationType, tags)
            .OrderByDescending(a => a.Priority).OrderByDescending(a => a.CreatedOnUtc).OrderByDescending(a => a.Id);
        if (pageSize > 0)
            query.Skip((Math.Max(1, page) - 1) * pageSize).Take(pageSize);
        return query.ToListAsync();
    }

    /// <summary>The count of the merchant's automations of a status and type with any of the tags</summary>
    public Task<long> GetCountAsync(DbObjectId merchantId, AutomationStatus? status, AutomationType? automationType, string[]? tags) =>
        Filtered(merchantId, status, automationType, tags).CountAsync();

    public Task<MarketingAutomation?> GetByIdAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<MarketingAutomation>().Where(a => a.Id == id && a.OwnerMerchantId == merchantId).FirstOrDefaultAsync();

    /// <summary>Writes the whole automation over the stored one of its merchant; null when there is none</summary>
    public async Task<MarketingAutomation?> UpdateAsync(MarketingAutomation automation)
    {
        automation.UpdatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<MarketingAutomation>()
            .Where(a => a.Id == automation.Id && a.OwnerMerchantId == automation.OwnerMerchantId).UpdateOneAsync(automation) ? automation : null;
    }

    public Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<MarketingAutomation>().Where(a => a.Id == id && a.OwnerMerchantId == merchantId).DeleteOneAsync();

    private TorroZo.Restme.MongoDb.MongoQuery<MarketingAutomation> Filtered(DbObjectId merchantId, AutomationStatus? status,
        AutomationType? automationType, string[]? tags)
    {
        var query = _dbCentre.GetQuery<MarketingAutomation>().Where(a => a.OwnerMerchantId == merchantId);
        if (status is { } s)
            query.Where(a => a.Status == s);
        if (automationType is { } type)
            query.Where(a => a.AutomationType == type);
        if (tags is { Length: > 0 })
            query.Where(a => a.Tags!.Any(t => tags.Contains(t)));
        return query;
    }
}
