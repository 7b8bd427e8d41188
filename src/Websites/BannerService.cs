using TorroZo.Common.Websites;
using TorroZo.Data.Repositories.Websites;

namespace TorroZo.Services.Websites;

/// <summary>
/// Service layer for banner management in e-commerce websites.
/// Handles business logic and orchestration for banner operations.
/// </summary>
public class BannerService : IOEliteService
{
    private readonly BannerRepository _bannerRepository;

    public BannerService(BannerRepository bannerRepository) => _bannerRepository = bannerRepository;

    /// <summary>
    /// Retrieves active banners for a specific merchant and placement with business rules applied.
    /// </summary>
    /// <param name="merchantId">The merchant identifier</param>
    /// <param name="placement">Banner placement location (e.g., 'home', 'category', 'product')</param>
    /// <param name="limit">Maximum number of banners to return (default: 10)</param>
    /// <returns>List of active banners</returns>
    public async Task<List<Banner>> GetActiveBannersAsync(DbObjectId merchantId, string placement = "home", int limit = 10)
    {
        // Business rule: Limit the number of banners per placement to maintain performance
        if (limit > 50)
            limit = 50;

        return await _bannerRepository.GetActiveBannersAsync(merchantId, placement, limit);
    }

    /// <summary>
    /// Retrieves all banners for a merchant with filtering and pagination.
    /// Used in seller dashboard for banner management.
    /// </summary>
    /// <param name="merchantId">The merchant identifier</param>
    /// <param name="placement">Optional placement filter</param>
    /// <param name="isActive">Optional active status filter</param>
    /// <param name="page">Page number (1-based)</param>
    /// <param name="limit">Items per page</param>
    /// <returns>Tuple of banners list and total count</returns>
    public async Task<(List<Banner> Banners, int TotalCount)> GetBannersByMerchantAsync(
        DbObjectId merchantId, 
        string placement = null, 
        bool? isActive = null,
        int page = 1, 
        int limit = 20)
    {
        // Validate pagination parameters
        if (page < 1) page = 1;
        if (limit < 1) limit = 20;
        if (limit > 100) limit = 100; // Prevent excessive memory usage

        return await _bannerRepository.GetBannersByMerchantAsync(merchantId, placement, isActive, page, limit);
    }

    /// <summary>
    /// Gets a specific banner by ID with merchant validation.
    /// </summary>
    /// <param name="bannerId">The banner identifier</param>
    /// <param name="merchantId">The merchant identifier</param>
    /// <returns>The banner if found and belongs to merchant, otherwise null</returns>
    public async Task<Banner> GetBannerByIdAsync(DbObjectId bannerId, DbObjectId merchantId)
    {
        return await _bannerRepository.GetBannerByIdAsync(bannerId, merchantId);
    }

    /// <summary>
    /// Creates a new banner with business rule validation.
    /// </summary>
    /// <param name="banner">Banner to create</param>
    /// <param name="createdBy">User creating the banner</param>
    /// <returns>Created banner with audit fields populated</returns>
    public async Task<Banner> CreateBannerAsync(Banner banner, DbObjectId createdBy)
    {
        // Set audit fields
        banner.CreatedOnUtc = DateTime.UtcNow;
        banner.UpdatedOnUtc = DateTime.UtcNow;
        banner.CreatedBy = createdBy;
        banner.UpdatedBy = createdBy;

        // Business validation
        if (banner.StartDate.HasValue && banner.EndDate.HasValue && banner.StartDate > banner.EndDate)
        {
            throw new ArgumentException("Start date cannot be after end date");
        }

        if (string.IsNullOrWhiteSpace(banner.ImageUrl))
        {
            throw new ArgumentException("Image URL is required");
        }

        if (banner.LinkType != BannerLinkType.None && string.IsNullOrWhiteSpace(banner.LinkValue))
        {
            throw new ArgumentException("Link value is required when link type is not 'None'");
        }

        return await _bannerRepository.CreateBannerAsync(banner);
    }

    /// <summary>
    /// Updates an existing banner with validation and merchant security.
    /// </summary>
    /// <param name="banner">Banner to update</param>
    /// <param name="updatedBy">User updating the banner</param>
    /// <returns>Updated banner</returns>
    public async Task<Banner> UpdateBannerAsync(Banner banner, DbObjectId updatedBy)
    {
        // Verify banner exists and belongs to merchant
        var existingBanner = await _bannerRepository.GetBannerByIdAsync(banner.Id, banner.OwnerMerchantId);
        if (existingBanner == null)
        {
            throw new UnauthorizedAccessException("Banner not found or access denied");
        }

        // Preserve audit fields
        banner.CreatedOnUtc = existingBanner.CreatedOnUtc;
        banner.CreatedBy = existingBanner.CreatedBy;
        banner.UpdatedOnUtc = DateTime.UtcNow;
        banner.UpdatedBy = updatedBy;

        // Business validation
        if (banner.StartDate.HasValue && banner.EndDate.HasValue && banner.StartDate > banner.EndDate)
        {
            throw new ArgumentException("Start date cannot be after end date");
        }

        if (string.IsNullOrWhiteSpace(banner.ImageUrl))
        {
            throw new ArgumentException("Image URL is required");
        }

        if (banner.LinkType != BannerLinkType.None && string.IsNullOrWhiteSpace(banner.LinkValue))
        {
            throw new ArgumentException("Link value is required when link type is not 'None'");
        }

        return await _bannerRepository.UpdateBannerAsync(banner);
    }

    /// <summary>
    /// Deletes a banner with merchant security validation.
    /// </summary>
    /// <param name="bannerId">The banner identifier</param>
    /// <param name="merchantId">The merchant identifier</param>
    /// <returns>True if deleted successfully</returns>
    public async Task<bool> DeleteBannerAsync(DbObjectId bannerId, DbObjectId merchantId)
    {
        return await _bannerRepository.DeleteBannerAsync(bannerId, merchantId);
    }

    /// <summary>
    /// Tracks a banner impression for analytics purposes.
    /// Called when the banner is displayed to users.
    /// </summary>
    /// <param name="bannerId">The banner identifier</param>
    /// <returns>True if tracked successfully</returns>
    public async Task<bool> TrackImpressionAsync(DbObjectId bannerId)
    {
        return await _bannerRepository.TrackImpressionAsync(bannerId);
    }

    /// <summary>
    /// Tracks a banner click for analytics purposes.
    /// Called when a user clicks on the banner.
    /// </summary>
    /// <param name="bannerId">The banner identifier</param>
    /// <returns>True if tracked successfully</returns>
    public async Task<bool> TrackClickAsync(DbObjectId bannerId)
    {
        return await _bannerRepository.TrackClickAsync(bannerId);
    }

    /// <summary>
    /// Gets banner analytics.
    /// </summary>
    /// <param name="bannerId">The banner identifier</param>
    /// <param name="merchantId">The merchant identifier</param>
    /// <returns>Banner analytics</returns>
    public async Task<BannerAnalytics> GetBannerAnalyticsAsync(DbObjectId bannerId, DbObjectId merchantId)
    {
        return await _bannerRepository.GetBannerAnalyticsAsync(bannerId, merchantId);
    }

    /// <summary>
    /// Updates banner sort order for rearranging banners in the display.
    /// </summary>
    /// <param name="bannerId">The banner identifier</param>
    /// <param name="merchantId">The merchant identifier</param>
    /// <param name="sortOrder">New sort order</param>
    /// <returns>True if updated successfully</returns>
    public async Task<bool> UpdateSortOrderAsync(DbObjectId bannerId, DbObjectId merchantId, int sortOrder)
    {
        if (sortOrder < 0)
        {
            throw new ArgumentException("Sort order cannot be negative");
        }

        return await _bannerRepository.UpdateSortOrderAsync(bannerId, merchantId, sortOrder);
    }

    /// <summary>
    /// Toggles banner active status (enable/disable) without full update.
    /// </summary>
    /// <param name="bannerId">The banner identifier</param>
    /// <param name="merchantId">The merchant identifier</param>
    /// <param name="isActive">New active status</param>
    /// <returns>True if updated successfully</returns>
    public async Task<bool> ToggleActiveStatusAsync(DbObjectId bannerId, DbObjectId merchantId, bool isActive)
    {
        return await _bannerRepository.ToggleActiveStatusAsync(bannerId, merchantId, isActive);
    }

    /// <summary>
    /// Bulk updates sort order for multiple banners (useful for drag-and-drop reordering).
    /// </summary>
    /// <param name="merchantId">The merchant identifier</param>
    /// <param name="bannerSortOrders">Dictionary of banner ID to sort order</param>
    /// <returns>True if all updates successful</returns>
    public async Task<bool> BulkUpdateSortOrderAsync(DbObjectId merchantId, Dictionary<DbObjectId, int> bannerSortOrders)
    {
        bool allSuccess = true;

        foreach (var (bannerId, sortOrder) in bannerSortOrders)
        {
            var success = await UpdateSortOrderAsync(bannerId, merchantId, sortOrder);
            if (!success)
            {
                allSuccess = false;
                // Continue processing other banners even if one fails
            }
        }

        return allSuccess;
    }

    /// <summary>
    /// Gets active banners that are expiring soon (next 7 days by default).
    /// Useful for alerting merchants about upcoming expirations.
    /// </summary>
    /// <param name="merchantId">The merchant identifier</param>
    /// <param name="daysAhead">Number of days to look ahead (default: 7)</param>
    /// <returns>List of banners expiring soon</returns>
    public async Task<List<Banner>> GetExpiringSoonAsync(DbObjectId merchantId, int daysAhead = 7)
    {
        var banners = new List<Banner>();
        for (var page = 1; ; page++)
        {
            var (pageBanners, totalCount) = await GetBannersByMerchantAsync(merchantId, null, true, page, 100);
            banners.AddRange(pageBanners);
            if (pageBanners.Count < 100 || banners.Count >= totalCount)
                break;
        }
        var expiryThreshold = DateTime.UtcNow.AddDays(daysAhead);

        return banners
            .Where(b => b.EndDate.HasValue && b.EndDate.Value <= expiryThreshold && b.EndDate.Value > DateTime.UtcNow)
            .OrderBy(b => b.EndDate)
            .ToList();
    }
}
