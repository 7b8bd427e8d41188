using MongoDB.Driver;
using TorroZo.Restme.MongoDb;
using TorroZo.Common.Websites;

namespace TorroZo.Data.Repositories.Websites;

/// <summary>
/// Storefront banners of merchants, with their placement, dates, sort order and impression/click counts
/// </summary>
public class BannerRepository
{
    private readonly DbCentre _dbCentre;

    public BannerRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The merchant's active banners of one placement whose Start/End dates include now, in sort order</summary>
    public Task<List<Banner>> GetActiveBannersAsync(DbObjectId merchantId, string placement, int limit)
    {
        var now = DateTime.UtcNow;
        return _dbCentre.GetQuery<Banner>()
            .Where(b => b.OwnerMerchantId == merchantId && b.Placement == placement && b.IsActive)
            .Where(b => b.StartDate == null || b.StartDate <= now)
            .Where(b => b.EndDate == null || b.EndDate >= now)
            .OrderBy(b => b.SortOrder)
            .Take(limit)
            .ToListAsync();
    }

    /// <summary>One page (pages from 1) of the merchant's banners, in sort order, and the count of all that match</summary>
    public async Task<(List<Banner> Banners, int TotalCount)> GetBannersByMerchantAsync(
        DbObjectId merchantId, string? placement, bool? isActive, int page, int limit)
    {
        MongoQuery<Banner> Query()
        {
            var query = _dbCentre.GetQuery<Banner>().Where(b => b.OwnerMerchantId == merchantId);
            if (placement != null)
                query.Where(b => b.Placement == placement);
            if (isActive != null)
                query.Where(b => b.IsActive == isActive.Value);
            return query;
        }

        var total = await Query().CountAsync();
        var banners = await Query().OrderBy(b => b.SortOrder).Skip((page - 1) * limit).Take(limit).ToListAsync();
        return (banners, (int)total);
    }

    /// <summary>The banner, or null when it is not the merchant's</summary>
    public Task<Banner> GetBannerByIdAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<Banner>().Where(b => b.Id == id && b.OwnerMerchantId == merchantId).FirstOrDefaultAsync()!;

    public async Task<Banner> CreateBannerAsync(Banner banner)
    {
        if (banner.CreatedOnUtc == default)
            banner.CreatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<Banner>().InsertOneAsync(banner);
    }

    /// <summary>
    /// Writes the banner's fields over the stored one of its merchant; the impression and click counts are kept (they
    /// change only through TrackImpressionAsync / TrackClickAsync). Gives the stored banner, or null when none matched.
    /// </summary>
    public async Task<Banner> UpdateBannerAsync(Banner banner)
    {
        var matched = await _dbCentre.GetQuery<Banner>()
            .Where(b => b.Id == banner.Id && b.OwnerMerchantId == banner.OwnerMerchantId)
            .Set(b => b.Title, banner.Title)
            .Set(b => b.ImageUrl, banner.ImageUrl)
            .Set(b => b.LinkType, banner.LinkType)
            .Set(b => b.LinkValue, banner.LinkValue)
            .Set(b => b.Placement, banner.Placement)
            .Set(b => b.IsActive, banner.IsActive)
            .Set(b => b.SortOrder, banner.SortOrder)
            .Set(b => b.StartDate, banner.StartDate)
            .Set(b => b.EndDate, banner.EndDate)
            .Set(b => b.CreatedOnUtc, banner.CreatedOnUtc)
            .Set(b => b.CreatedBy, banner.CreatedBy)
            .Set(b => b.UpdatedOnUtc, banner.UpdatedOnUtc ?? DateTime.UtcNow)
            .Set(b => b.UpdatedBy, banner.UpdatedBy)
            .UpdateAsync();
        return matched > 0 ? await GetBannerByIdAsync(banner.Id, banner.OwnerMerchantId) : null;
    }

    public Task<bool> DeleteBannerAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<Banner>().Where(b => b.Id == id && b.OwnerMerchantId == merchantId).DeleteOneAsync();

    public async Task<bool> ToggleActiveStatusAsync(DbObjectId id, DbObjectId merchantId, bool isActive) =>
        await _dbCentre.GetQuery<Banner>().Where(b => b.Id == id && b.OwnerMerchantId == merchantId)
            .Set(b => b.IsActive, isActive).Set(b => b.UpdatedOnUtc, DateTime.UtcNow).UpdateAsync() > 0;

    public async Task<bool> UpdateSortOrderAsync(DbObjectId id, DbObjectId merchantId, int sortOrder) =>
        await _dbCentre.GetQuery<Banner>().Where(b => b.Id == id && b.OwnerMerchantId == merchantId)
            .Set(b => b.SortOrder, sortOrder).Set(b => b.UpdatedOnUtc, DateTime.UtcNow).UpdateAsync() > 0;

    /// <summary>Adds one to the banner's impressions; false when there is no such banner</summary>
    public Task<bool> TrackImpressionAsync(DbObjectId id) => IncrementAsync(id, b => b.Impressions);

    /// <summary>Adds one to the banner's clicks; false when there is no such banner</summary>
    public Task<bool> TrackClickAsync(DbObjectId id) => IncrementAsync(id, b => b.Clicks);

    /// <summary>The banner's impressions and clicks, and clicks per 100 impressions (0 without impressions); null when it is not the merchant's</summary>
    public async Task<BannerAnalytics> GetBannerAnalyticsAsync(DbObjectId id, DbObjectId merchantId)
    {
        var banner = await GetBannerByIdAsync(id, merchantId);
        if (banner == null)
            return null;
        return new BannerAnalytics
        {
            BannerId = banner.Id,
            Impressions = banner.Impressions,
            Clicks = banner.Clicks,
            ClickThroughRate = banner.Impressions > 0 ? banner.Clicks * 100.0 / banner.Impressions : 0
        };
    }

    private async Task<bool> IncrementAsync(DbObjectId id, global::System.Linq.Expressions.Expression<Func<Banner, long>> counter)
    {
        var result = await _dbCentre.GetCollection<Banner>().UpdateOneAsync(
            Builders<Banner>.Filter.Where(b => b.Id == id), Builders<Banner>.Update.Inc(counter, 1L));
        return result.MatchedCount > 0;
    }
}
