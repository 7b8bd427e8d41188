using TorroZo.Common.Biz.Subscriptions;

namespace TorroZo.Data.Repositories.Biz.Subscriptions;

/// <summary>
/// Upgrade and downgrade requests of subscriptions (collection biz_subscription_change_requests)
/// </summary>
public class SubscriptionChangeRequestRepository
{
    private readonly DbCentre _dbCentre;

    public SubscriptionChangeRequestRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>Stores a new request and returns it (with its Id given when it had none)</summary>
    public async Task<SubscriptionChangeRequest?> CreateAsync(SubscriptionChangeRequest request)
    {
        if (request.CreatedOnUtc == default)
            request.CreatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<SubscriptionChangeRequest>().InsertOneAsync(request);
    }

    /// <summary>Writes the whole request over the stored one of its merchant; null when there is none</summary>
    public async Task<SubscriptionChangeRequest?> UpdateAsync(SubscriptionChangeRequest request)
    {
        request.UpdatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<SubscriptionChangeRequest>()
            .Where(r => r.Id == request.Id && r.OwnerMerchantId == request.OwnerMerchantId)
            .UpdateOneAsync(request) ? request : null;
    }

    /// <summary>The merchant's request with the id; null when there is none</summary>
    public Task<SubscriptionChangeRequest?> GetByIdAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<SubscriptionChangeRequest>().Where(r => r.Id == id && r.OwnerMerchantId == merchantId)
            .FirstOrDefaultAsync();

    /// <summary>
    /// Pending requests of every merchant that are due: scheduled at or before asOf, or with no scheduled date (an
    /// immediate change not yet applied); earliest requested first
    /// </summary>
    public Task<List<SubscriptionChangeRequest>> GetPendingChangeRequestsDueAsync(DateTime asOf) =>
        _dbCentre.GetQuery<SubscriptionChangeRequest>()
            .Where(r => r.Status == SubscriptionChangeStatus.Pending &&
                        (r.ScheduledEffectiveDateUtc == null || r.ScheduledEffectiveDateUtc <= asOf))
            .OrderBy(r => r.RequestedOnUtc).ToListAsync();
}
