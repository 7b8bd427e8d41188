using System.Text.RegularExpressions;
using MongoDB.Driver;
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

    public async Task<Merchant> CreateMerchantAsync(Merchant merchant)
    {
        if (merchant.CreatedOnUtc == default)
            merchant.CreatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<Merchant>().InsertOneAsync(merchant);
    }

    public async Task<List<Merchant>> GetAllActiveMerchantsAsync() =>
        await _dbCentre.GetQuery<Merchant>().Where(m => m.Status == EntityStatus.Active).OrderBy(m => m.Name).ToListAsync();

    /// <summary>Merchants with the query's status and name (any part, any letter case), a page at a time (PageSize 0 or less: all), by name</summary>
    public async Task<MerchantCollection> SearchMerchantsAsync(MerchantQuery query)
    {
        var filter = Builders<Merchant>.Filter.Empty;
        if (query.Status.HasValue)
            filter &= Builders<Merchant>.Filter.Eq(m => m.Status, query.Status.Value);
        if (!string.IsNullOrEmpty(query.Name))
            filter &= Builders<Merchant>.Filter.Regex(m => m.Name, new MongoDB.Bson.BsonRegularExpression(Regex.Escape(query.Name), "i"));
        IFindFluent<Merchant, Merchant> find = _dbCentre.GetCollection<Merchant>().Find(filter).SortBy(m => m.Name);
        if (query.PageSize > 0)
            find = find.Skip(query.PageIndex * query.PageSize).Limit(query.PageSize);
        var merchants = new MerchantCollection();
        merchants.AddRange(await find.ToListAsync());
        return merchants;
    }

    /// <summary>
    /// Counts one more number given under the sequence key (merchant, kind of document, reset period) and returns how
    /// many have been given under it; an atomic upsert, so concurrent callers never get the same count
    /// </summary>
    public async Task<int> IncrementNumberSequenceAsync(DbObjectId merchantId, string sequenceKey)
    {
        var sequence = await _dbCentre.GetCollection<NumberSequence>().FindOneAndUpdateAsync(
            Builders<NumberSequence>.Filter.Eq(s => s.Key, sequenceKey),
            Builders<NumberSequence>.Update.Inc(s => s.LastNumber, 1).SetOnInsert(s => s.MerchantId, merchantId)
                .SetOnInsert(s => s.CreatedOnUtc, DateTime.UtcNow),
            new FindOneAndUpdateOptions<NumberSequence> { IsUpsert = true, ReturnDocument = ReturnDocument.After });
        return sequence.LastNumber;
    }

    /// <summary>Writes the whole merchant over the stored one (or inserts it)</summary>
    public async Task SaveAsync(Merchant merchant)
    {
        merchant.UpdatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<Merchant>().ReplaceAsync(merchant);
    }
}
