/*
 * Serves merchant-scoped search features: autocomplete suggestions, trending terms, recording of
 * searches and result clicks, suggestion management and search analytics. Most reads and writes go
 * through SearchRepository, while DbCentre is queried directly for product names, category names
 * and search-history counts. Autocomplete fills its list in tiers: stored suggestions, then
 * popular queries from the last 30 days, then product and category names. Each later tier is asked
 * only for the slots still open. Catalog generation upserts suggestion records through the same
 * repository call as UpsertSuggestionAsync, but without going through ValidateSuggestion.
 */
namespace TorroZo.Services.Biz.Search;

using TorroZo.Common.Biz.Products;
using TorroZo.Common.Biz.Search;
using TorroZo.Data.Repositories;
using TorroZo.Data.Repositories.Biz.Search;
using TorroZo.Restme.MongoDb;
using System.Security.Cryptography;
using System.Text;

public class SearchService : IOEliteService
{
    /// <summary>
    /// Repository used for suggestions, popular and trending queries, and search history reads and
    /// writes.
    /// </summary>
    private readonly SearchRepository _searchRepository;
    /// <summary>
    /// Data access used for the direct product, category and search-history queries.
    /// </summary>
    private readonly DbCentre _dbCentre;

    public SearchService(
        SearchRepository searchRepository,
        DbCentre dbCentre)
    {
        _searchRepository = searchRepository;
        _dbCentre = dbCentre;
    }

    /// <summary>
    /// Get search suggestions for autocomplete
    /// </summary>
    public async Task<List<string>> GetSearchSuggestionsAsync(
        string query, 
        DbObjectId merchantId, 
        int limit = 10)
    {
        // Blank queries and queries shorter than two characters return an empty list without
        // touching storage; for example, "a" yields nothing.
        if (string.IsNullOrWhiteSpace(query) || query.Length < 2)
            return new List<string>();

        var suggestions = new List<string>();

        // Get stored suggestions
        var storedSuggestions = await _searchRepository.GetSuggestionsAsync(query, merchantId, limit);
        // Stored suggestions come first, so they keep priority in the final order over the
        // fallback tiers.
        suggestions.AddRange(storedSuggestions.Select(s => s.Suggestion));

        // If we don't have enough, get popular queries
        if (suggestions.Count < limit)
        {
            // Popular queries are fetched with the full limit, not the remaining count, because
            // the substring filter below may discard some of them; the window is the 30 days
            // before now in UTC.
            var popularQueries = await _searchRepository.GetPopularQueriesAsync(
                merchantId,
                DateTime.UtcNow.AddDays(-30),
                limit);

            // Matching is a case-insensitive substring test, so "shoe" matches "Running Shoes".
            // With limit 10 and 7 stored suggestions, at most 3 are taken here.
            var additionalSuggestions = popularQueries
                .Where(pq => pq.Item1.Contains(query, StringComparison.OrdinalIgnoreCase))
                .Select(pq => pq.Item1)
                .Take(limit - suggestions.Count);

            suggestions.AddRange(additionalSuggestions);
        }

        // If still not enough, search products/categories
        if (suggestions.Count < limit)
        {
            // Only the remaining slots are requested, so with limit 10 and 8 entries so far, at
            // most 2 product or category names come back.
            var productSuggestions = await GetProductBasedSuggestionsAsync(
                query,
                merchantId,
                limit - suggestions.Count);

            suggestions.AddRange(productSuggestions);
        }

        // Duplicates are removed only after all tiers run, while each tier's size check counted
        // them. With limit 10 and 10 stored entries of which two repeat, the later tiers are
        // skipped and 8 are returned.
        return suggestions.Distinct().Take(limit).ToList();
    }

    /// <summary>
    /// Get product-based search suggestions
    /// </summary>
    private async Task<List<string>> GetProductBasedSuggestionsAsync(
        string query, 
        DbObjectId merchantId, 
        int limit)
    {
        var suggestions = new List<string>();
        // The query is lowercased here and each name is lowercased in the filter, so the contains
        // test ignores case on both sides.
        var normalizedQuery = query.ToLowerInvariant();

        // Search product names
        var products = await _dbCentre.Products
            .Where(p => p.OwnerMerchantId == merchantId)
            .Where(p => p.Name.ToLower().Contains(normalizedQuery))
            .Take(limit)
            .ToListAsync();

        // Product names fill the list first; category names are only added when fewer than limit
        // products matched.
        suggestions.AddRange(products.Select(p => p.Name));

        // Search category names
        if (suggestions.Count < limit)
        {
            var categories = await _dbCentre.ProductCategories
                .Where(c => c.OwnerMerchantId == merchantId)
                .Where(c => c.Name.ToLower().Contains(normalizedQuery))
                .Take(limit - suggestions.Count)
                .ToListAsync();

            suggestions.AddRange(categories.Select(c => c.Name));
        }

        return suggestions;
    }

    /// <summary>
    /// Get trending search terms
    /// </summary>
    public async Task<List<TrendingSearchDto>> GetTrendingSearchesAsync(
        DbObjectId merchantId, 
        int limit = 10)
    {
        // The repository applies the limit; this method only maps its rows to DTOs.
        var trending = await _searchRepository.GetTrendingSearchesAsync(merchantId, limit);

        return trending.Select(t => new TrendingSearchDto
        {
            Query = t.Query,
            SearchCount = t.SearchCount,
            TrendingScore = t.TrendingScore
        }).ToList();
    }

    /// <summary>
    /// Track search query and results
    /// </summary>
    public async Task<SearchHistory> TrackSearchAsync(
        string query,
        DbObjectId merchantId,
        DbObjectId? customerId,
        int resultCount,
        string searchType = "products",
        Dictionary<string, string>? filters = null,
        string? sessionId = null,
        string? userAgent = null,
        string? ipAddress = null)
    {
        // The raw IP address is never stored; it is replaced by its hash, and a null address
        // leaves the hash null.
        var searchHistory = new SearchHistory
        {
            OwnerMerchantId = merchantId,
            CustomerId = customerId,
            Query = query,
            ResultCount = resultCount,
            SearchType = searchType,
            Filters = filters,
            SessionId = sessionId,
            UserAgent = userAgent,
            IpAddressHash = ipAddress != null ? HashIpAddress(ipAddress) : null
        };

        return await _searchRepository.TrackSearchAsync(searchHistory);
    }

    /// <summary>
    /// Track when a user clicks on a search result
    /// </summary>
    public async Task<bool> TrackSearchClickAsync(
        DbObjectId searchHistoryId,
        DbObjectId? clickedProductId)
    {
        // Returns the repository's success flag unchanged.
        return await _searchRepository.UpdateSearchClickAsync(searchHistoryId, clickedProductId);
    }

    /// <summary>
    /// Get recent searches for a customer
    /// </summary>
    public async Task<List<string>> GetCustomerRecentSearchesAsync(
        DbObjectId customerId,
        DbObjectId merchantId,
        int limit = 10)
    {
        var searches = await _searchRepository.GetCustomerSearchHistoryAsync(customerId, merchantId, limit);
        // Distinct runs after the repository has applied the limit, so repeated queries can leave
        // fewer than limit entries.
        return searches.Select(h => h.Query).Distinct().ToList();
    }

    /// <summary>
    /// Add or update search suggestion
    /// </summary>
    public async Task<SearchSuggestion> UpsertSuggestionAsync(SearchSuggestion suggestion)
    {
        // Validation throws ArgumentException before any write is attempted.
        ValidateSuggestion(suggestion);
        return await _searchRepository.UpsertSuggestionAsync(suggestion);
    }

    /// <summary>
    /// Delete search suggestion
    /// </summary>
    public async Task<bool> DeleteSuggestionAsync(DbObjectId suggestionId, DbObjectId merchantId)
    {
        return await _searchRepository.DeleteSuggestionAsync(suggestionId, merchantId);
    }

    /// <summary>
    /// Get search suggestions for merchant management
    /// </summary>
    public async Task<(List<SearchSuggestion> suggestions, int totalCount)> GetSuggestionsByMerchantAsync(
        DbObjectId merchantId,
        SearchSuggestionType? type = null,
        bool? isActive = null,
        int page = 1,
        int limit = 50)
    {
        return await _searchRepository.GetSuggestionsByMerchantAsync(
            merchantId, type, isActive, page, limit);
    }

    /// <summary>
    /// Generate suggestions from product catalog
    /// </summary>
    public async Task<int> GenerateSuggestionsFromCatalogAsync(DbObjectId merchantId)
    {
        // Counts every upsert call, whether the repository inserts a new record or updates an
        // existing one.
        var suggestionsCreated = 0;

        // Generate from product names
        var products = await _dbCentre.Products
            .Where(p => p.OwnerMerchantId == merchantId)
            .Take(1000)
            .ToListAsync();

        foreach (var product in products)
        {
            var suggestion = new SearchSuggestion
            {
                OwnerMerchantId = merchantId,
                Suggestion = product.Name,
                Type = SearchSuggestionType.Product,
                RelatedEntityId = product.Id,
                IsActive = true,
                Priority = 5
            };

            await _searchRepository.UpsertSuggestionAsync(suggestion);
            suggestionsCreated++;
        }

        // Generate from categories
        var categories = await _dbCentre.ProductCategories
            .Where(c => c.OwnerMerchantId == merchantId)
            .Take(200)
            .ToListAsync();

        foreach (var category in categories)
        {
            var suggestion = new SearchSuggestion
            {
                OwnerMerchantId = merchantId,
                Suggestion = category.Name,
                Type = SearchSuggestionType.Category,
                RelatedEntityId = category.Id,
                IsActive = true,
                Priority = 7
            };

            await _searchRepository.UpsertSuggestionAsync(suggestion);
            suggestionsCreated++;
        }

        return suggestionsCreated;
    }

    /// <summary>
    /// Update trending searches calculation
    /// </summary>
    public async Task UpdateTrendingSearchesAsync(DbObjectId merchantId)
    {
        var endDate = DateTime.UtcNow;
        // Trending is recalculated over a fixed 7-day window ending now in UTC.
        var startDate = endDate.AddDays(-7);

        await _searchRepository.UpdateTrendingSearchesAsync(merchantId, startDate, endDate);
    }

    /// <summary>
    /// Get search performance analytics
    /// </summary>
    public async Task<SearchAnalytics> GetSearchAnalyticsAsync(
        DbObjectId merchantId,
        DateTime? since = null)
    {
        // Without a since date, the analytics cover the last 30 days.
        var sinceDate = since ?? DateTime.UtcNow.AddDays(-30);

        // Each count runs as its own query with the same merchant and date filter; the results are
        // cast to int when the result object is built.
        var totalSearches = await _dbCentre.SearchHistory
            .Where(s => s.OwnerMerchantId == merchantId)
            .Where(s => s.SearchedOnUtc >= sinceDate)
            .CountAsync();

        var successfulSearches = await _dbCentre.SearchHistory
            .Where(s => s.OwnerMerchantId == merchantId)
            .Where(s => s.SearchedOnUtc >= sinceDate)
            .Where(s => s.ResultCount > 0)
            .CountAsync();

        var clickedSearches = await _dbCentre.SearchHistory
            .Where(s => s.OwnerMerchantId == merchantId)
            .Where(s => s.SearchedOnUtc >= sinceDate)
            .Where(s => s.ResultClicked == true)
            .CountAsync();

        var popularQueries = await _searchRepository.GetPopularQueriesAsync(merchantId, sinceDate, 10);

        // Rates are percentages. For 200 searches, 150 with results and 30 clicked,
        // ClickThroughRate is 15 and ZeroResultRate is 25. A zero total gives 0 for both, which
        // avoids dividing by zero. PeriodEnd is read at build time, so it falls slightly after the
        // counting queries.
        return new SearchAnalytics
        {
            TotalSearches = (int)totalSearches,
            SearchesWithResults = (int)successfulSearches,
            SearchesWithClicks = (int)clickedSearches,
            ClickThroughRate = totalSearches > 0 ? (decimal)clickedSearches / totalSearches * 100 : 0,
            ZeroResultRate = totalSearches > 0 ? (decimal)(totalSearches - successfulSearches) / totalSearches * 100 : 0,
            PopularQueries = popularQueries.Select(pq => new PopularQueryDto { Query = pq.Item1, Count = pq.Item2 }).ToList(),
            PeriodStart = sinceDate,
            PeriodEnd = DateTime.UtcNow
        };
    }

    // Private helper methods
    private void ValidateSuggestion(SearchSuggestion suggestion)
    {
        // Rules checked in order: the text must be non-blank, at most 200 characters, and the
        // merchant ID must not be DbObjectId.Empty; the first failure throws.
        if (string.IsNullOrWhiteSpace(suggestion.Suggestion))
            throw new ArgumentException("Suggestion text is required");

        if (suggestion.Suggestion.Length > 200)
            throw new ArgumentException("Suggestion text cannot exceed 200 characters");

        if (suggestion.OwnerMerchantId == DbObjectId.Empty)
            throw new ArgumentException("Merchant ID is required");
    }

    /// <summary>
    /// Computes SHA-256 over the UTF-8 bytes and returns Base64, a 44-character string. The same
    /// address always yields the same hash, so searches from one address can be grouped without
    /// storing the address itself.
    /// </summary>
    private string HashIpAddress(string ipAddress)
    {
        using var sha256 = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(ipAddress);
        var hash = sha256.ComputeHash(bytes);
        return Convert.ToBase64String(hash);
    }
}
