using MongoDB.Bson;
using MongoDB.Driver;
using TorroZo.Common.Biz.Marketing;
using TorroZo.Common.Core.Accounts;

namespace TorroZo.Data.Repositories.Biz.Marketing;

/// <summary>
/// A merchant's customer segments and the count of the customers their criteria match
/// </summary>
public class CustomerSegmentRepository
{
    private readonly DbCentre _dbCentre;

    public CustomerSegmentRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>
    /// The merchant's segments, active or not, dynamic or not, with any of the tags; newest first, pages counted from 1
    /// (pageSize &lt;= 0: all); TotalRecordsCount counts every match
    /// </summary>
    public async Task<CustomerSegmentCollection> SearchAsync(DbObjectId merchantId, bool? isActive, bool? isDynamic,
        List<string>? tags, int pageNumber, int pageSize)
    {
        TorroZo.Restme.MongoDb.MongoQuery<CustomerSegment> Filtered()
        {
            var q = _dbCentre.GetQuery<CustomerSegment>().Where(s => s.OwnerMerchantId == merchantId);
            if (isActive is { } active)
                q.Where(s => s.IsActive == active);
            if (isDynamic is { } dynamic)
                q.Where(s => s.IsDynamic == dynamic);
            if (tags is { Count: > 0 })
                q.Where(s => s.Tags!.Any(t => tags.Contains(t)));
            return q;
        }

        var segments = new CustomerSegmentCollection { TotalRecordsCount = (int)await Filtered().CountAsync() };
        var query = Filtered().OrderByDescending(s => s.CreatedOnUtc).OrderByDescending(s => s.Id);
        if (pageSize > 0)
            query.Skip((Math.Max(1, pageNumber) - 1) * pageSize).Take(pageSize);
        segments.AddRange(await query.ToListAsync());
        return segments;
    }

    public Task<CustomerSegment?> GetByIdAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<CustomerSegment>().Where(s => s.Id == id && s.OwnerMerchantId == merchantId).FirstOrDefaultAsync();

    /// <summary>The merchant's segment with exactly this name; null when there is none</summary>
    public Task<CustomerSegment?> GetByNameAsync(string name, DbObjectId merchantId) =>
        _dbCentre.GetQuery<CustomerSegment>().Where(s => s.Name == name && s.OwnerMerchantId == merchantId).FirstOrDefaultAsync();

    /// <summary>Stores a new segment made by the user and returns it with its Id</summary>
    public Task<CustomerSegment> CreateAsync(CustomerSegment segment, DbObjectId userId)
    {
        if (segment.CreatedOnUtc == default)
            segment.CreatedOnUtc = DateTime.UtcNow;
        segment.CreatedBy = userId;
        return _dbCentre.GetQuery<CustomerSegment>().InsertOneAsync(segment);
    }

    /// <summary>Writes the whole segment over the stored one of its merchant, as changed by the user</summary>
    public async Task<CustomerSegment> UpdateAsync(CustomerSegment segment, DbObjectId userId)
    {
        segment.UpdatedOnUtc = DateTime.UtcNow;
        segment.UpdatedBy = userId;
        await _dbCentre.GetQuery<CustomerSegment>().Where(s => s.Id == segment.Id && s.OwnerMerchantId == segment.OwnerMerchantId)
            .UpdateOneAsync(segment);
        return segment;
    }

    public Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<CustomerSegment>().Where(s => s.Id == id && s.OwnerMerchantId == merchantId).DeleteOneAsync();

    /// <summary>Stores the segment's customer count as refreshed now and returns the segment; null when there is none</summary>
    public async Task<CustomerSegment> UpdateCustomerCountAsync(DbObjectId id, DbObjectId merchantId, int count)
    {
        var now = DateTime.UtcNow;
        await _dbCentre.GetQuery<CustomerSegment>().Where(s => s.Id == id && s.OwnerMerchantId == merchantId)
            .Set(s => s.CustomerCount, count).Set(s => s.LastRefreshedOnUtc, now).Set(s => s.UpdatedOnUtc, now).UpdateAsync();
        return await GetByIdAsync(id, merchantId);
    }

    /// <summary>
    /// The merchant's count of customers matching the criteria, a MongoDB filter document over the customers
    /// ("{}" or empty: all of them)
    /// </summary>
    public async Task<int> CountCustomersAsync(DbObjectId merchantId, string? criteriaJson)
    {
        var filter = Builders<Customer>.Filter.Eq(c => c.OwnerMerchantId, merchantId);
        if (!string.IsNullOrWhiteSpace(criteriaJson))
            filter &= new BsonDocumentFilterDefinition<Customer>(BsonDocument.Parse(criteriaJson));
        return (int)await _dbCentre.GetCollection<Customer>().CountDocumentsAsync(filter);
    }

    /// <summary>
    /// The merchant's active dynamic segments refreshed at this frequency whose last refresh is a full interval ago
    /// (an hour, a day, a week or a month) or never happened; the oldest refreshed first
    /// </summary>
    public Task<List<CustomerSegment>> GetDynamicSegmentsNeedingRefreshAsync(DbObjectId merchantId, SegmentRefreshFrequency frequency)
    {
        var now = DateTime.UtcNow;
        var due = frequency switch
        {
            SegmentRefreshFrequency.Hourly => now.AddHours(-1),
            SegmentRefreshFrequency.Daily => now.AddDays(-1),
            SegmentRefreshFrequency.Weekly => now.AddDays(-7),
            _ => now.AddMonths(-1)
        };
        return _dbCentre.GetQuery<CustomerSegment>()
            .Where(s => s.OwnerMerchantId == merchantId && s.IsActive && s.IsDynamic && s.RefreshFrequency == frequency)
            .Where(s => s.LastRefreshedOnUtc == null || s.LastRefreshedOnUtc <= due)
            .OrderBy(s => s.LastRefreshedOnUtc).ToListAsync();
    }
}
