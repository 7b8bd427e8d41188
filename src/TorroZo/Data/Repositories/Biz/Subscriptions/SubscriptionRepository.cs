using MongoDB.Driver;
using TorroZo.Common.Biz.Subscriptions;
using TorroZo.Common.Core.Accounts;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Biz.Subscriptions;

/// <summary>
/// Merchants' customer subscriptions (collection biz_subscriptions)
/// </summary>
public class SubscriptionRepository
{
    private readonly DbCentre _dbCentre;

    public SubscriptionRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>Stores a new subscription and returns it with its Id</summary>
    public async Task<Subscription?> CreateAsync(Subscription subscription)
    {
        if (subscription.CreatedOnUtc == default)
            subscription.CreatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<Subscription>().InsertOneAsync(subscription);
    }

    /// <summary>The merchant's subscription with the id; null when there is none</summary>
    public Task<Subscription?> GetByIdAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<Subscription>().Where(s => s.Id == id && s.OwnerMerchantId == merchantId).FirstOrDefaultAsync();

    /// <summary>Writes the whole subscription over the stored one of its merchant; null when there is none</summary>
    public async Task<Subscription?> UpdateAsync(Subscription subscription) =>
        await _dbCentre.GetQuery<Subscription>().Where(s => s.Id == subscription.Id && s.OwnerMerchantId == subscription.OwnerMerchantId)
            .UpdateOneAsync(subscription) ? subscription : null;

    /// <summary>Active subscriptions of every merchant whose next billing date is at or before asOf, earliest first</summary>
    public Task<List<Subscription>> GetSubscriptionsDueForBillingAsync(DateTime asOf) =>
        _dbCentre.GetQuery<Subscription>()
            .Where(s => s.Status == SubscriptionStatus.Active && s.NextBillingDateUtc != null && s.NextBillingDateUtc <= asOf)
            .OrderBy(s => s.NextBillingDateUtc).ToListAsync();

    /// <summary>The customer's subscriptions with the merchant, newest first</summary>
    public Task<List<Subscription>> GetByCustomerIdAsync(DbObjectId customerId, DbObjectId merchantId) =>
        _dbCentre.GetQuery<Subscription>().Where(s => s.CustomerId == customerId && s.OwnerMerchantId == merchantId)
            .OrderByDescending(s => s.CreatedOnUtc).ToListAsync();

    /// <summary>How many subscriptions the merchant has, in all and per status (one grouped count)</summary>
    public async Task<SubscriptionStatistics> GetStatisticsAsync(DbObjectId merchantId)
    {
        var groups = await _dbCentre.GetCollection<Subscription>().Aggregate()
            .Match(s => s.OwnerMerchantId == merchantId)
            .Group(s => s.Status, g => new { Status = g.Key, Count = g.LongCount() })
            .ToListAsync();
        return new SubscriptionStatistics
        {
            TotalCount = groups.Sum(g => g.Count),
            CountByStatus = groups.ToDictionary(g => g.Status, g => g.Count)
        };
    }

    /// <summary>Subscriptions of every merchant in the status, oldest first, at most limit of them</summary>
    public Task<List<Subscription>> GetByStatusAsync(SubscriptionStatus status, int limit) =>
        _dbCentre.GetQuery<Subscription>().Where(s => s.Status == status).OrderBy(s => s.CreatedOnUtc).Take(limit).ToListAsync();

    /// <summary>
    /// The merchant's subscriptions, filtered by customer, product and status when given, newest first; page counts from
    /// 1 and pageSize &lt;= 0 means no paging. Also gives how many match in all
    /// </summary>
    public async Task<(List<Subscription>, long)> QuerySubscriptionsAsync(DbObjectId merchantId, DbObjectId? customerId,
        DbObjectId? productId, SubscriptionStatus? status, int page, int pageSize)
    {
        MongoQuery<Subscription> Matching()
        {
            var query = _dbCentre.GetQuery<Subscription>().Where(s => s.OwnerMerchantId == merchantId);
            if (customerId is { } customer)
                query.Where(s => s.CustomerId == customer);
            if (productId is { } product)
                query.Where(s => s.ProductId == product);
            if (status is { } wanted)
                query.Where(s => s.Status == wanted);
            return query;
        }

        var pageQuery = Matching().OrderByDescending(s => s.CreatedOnUtc);
        if (pageSize > 0)
            pageQuery.Skip(Math.Max(0, page - 1) * pageSize).Take(pageSize);
        return (await pageQuery.ToListAsync(), await Matching().CountAsync());
    }

    /// <summary>Subscriptions of every merchant still in Trial whose trial ends within daysAhead days from now (ended ones included), soonest first</summary>
    public Task<List<Subscription>> GetExpiringTrialsAsync(int daysAhead)
    {
        var until = DateTime.UtcNow.AddDays(daysAhead);
        return _dbCentre.GetQuery<Subscription>()
            .Where(s => s.Status == SubscriptionStatus.Trial && s.TrialEndUtc != null && s.TrialEndUtc <= until)
            .OrderBy(s => s.TrialEndUtc).ToListAsync();
    }

    /// <summary>
    /// Counts one more subscription number given to the merchant and returns how many have been given; an atomic upsert
    /// of the merchant's sequence, so numbers never repeat, whatever becomes of earlier subscriptions
    /// </summary>
    public async Task<int> IncrementSubscriptionNumberAsync(DbObjectId merchantId)
    {
        var key = $"subscription_{merchantId}";
        var sequence = await _dbCentre.GetCollection<NumberSequence>().FindOneAndUpdateAsync(
            Builders<NumberSequence>.Filter.Eq(s => s.Key, key),
            Builders<NumberSequence>.Update.Inc(s => s.LastNumber, 1).SetOnInsert(s => s.MerchantId, merchantId)
                .SetOnInsert(s => s.CreatedOnUtc, DateTime.UtcNow),
            new FindOneAndUpdateOptions<NumberSequence> { IsUpsert = true, ReturnDocument = ReturnDocument.After });
        return sequence.LastNumber;
    }
}
