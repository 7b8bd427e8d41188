using MongoDB.Driver;
using TorroZo.Common.Biz.Search;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Biz.Search;

/// <summary>
/// Search suggestions, the searches made on the merchants' shops, and the trending searches computed from them
/// </summary>
public class SearchRepository
{
    private readonly DbCentre _dbCentre;

    public SearchRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The merchant's active suggestions containing the text (ignoring case), highest priority first</summary>
    public Task<List<SearchSuggestion>> GetSuggestionsAsync(string query, DbObjectId merchantId, int limit)
    {
        var text = query.Trim().ToLowerInvariant();
        var suggestions = _dbCentre.GetQuery<SearchSuggestion>()
            .Where(s => s.OwnerMerchantId == merchantId && s.IsActive && s.Suggestion.ToLower().Contains(text))
            .OrderByDescending(s => s.Priority).OrderBy(s => s.Suggestion);
        return (limit > 0 ? suggestions.Take(limit) : suggestions).ToListAsync();
    }

    /// <summary>The queries searched on the merchant's shop since the date with how often, most frequent first</summary>
    public async Task<List<(string, int)>> GetPopularQueriesAsync(DbObjectId merchantId, DateTime since, int limit)
    {
        var groups = _dbCentre.GetCollection<SearchHistory>()
            .Aggregate()
            .Match(h => h.OwnerMerchantId == merchantId && h.SearchedOnUtc >= since)
            .Group(h => h.Query, g => new { Query = g.Key, Count = g.Count() })
            .SortByDescending(g => g.Count).ThenBy(g => g.Query);
        var popular = await (limit > 0 ? groups.Limit(limit) : groups).ToListAsync();
        return popular.Select(g => (g.Query, g.Count)).ToList();
    }

    /// <summary>
    /// Recomputes the merchant's trending searches over the period: per query its count and a score where each search
    /// counts 1 at the period's end, falling linearly to 0 at its start (recent searches weigh more)
    /// </summary>
    public async Task UpdateTrendingSearchesAsync(DbObjectId merchantId, DateTime start, DateTime end)
    {
        var searches = await _dbCentre.SearchHistory
            .Where(h => h.OwnerMerchantId == merchantId && h.SearchedOnUtc >= start && h.SearchedOnUtc <= end)
            .ToListAsync();
        var span = Math.Max((end - start).TotalSeconds, 1);
        var now = DateTime.UtcNow;
        var trending = searches.GroupBy(h => h.Query).Select(g => new TrendingSearch
        {
            OwnerMerchantId = merchantId,
            Query = g.Key,
            SearchCount = g.Count(),
            TrendingScore = Math.Round((decimal)g.Sum(h => Math.Clamp(1 - (end - h.SearchedOnUtc).TotalSeconds / span, 0, 1)), 4),
            CreatedOnUtc = now
        }).ToList();
        await _dbCentre.GetQuery<TrendingSearch>().Where(t => t.OwnerMerchantId == merchantId).DeleteManyAsync();
        if (trending.Count > 0)
            await _dbCentre.GetCollection<TrendingSearch>().InsertManyAsync(trending);
    }

    /// <summary>The merchant's trending searches as last computed, highest score first</summary>
    public Task<List<TrendingSearch>> GetTrendingSearchesAsync(DbObjectId merchantId, int limit)
    {
        var trending = _dbCentre.GetQuery<TrendingSearch>().Where(t => t.OwnerMerchantId == merchantId)
            .OrderByDescending(t => t.TrendingScore).OrderByDescending(t => t.SearchCount).OrderBy(t => t.Query);
        return (limit > 0 ? trending.Take(limit) : trending).ToListAsync();
    }

    /// <summary>Stores a search, stamping SearchedOnUtc when it is unset</summary>
    public async Task<SearchHistory> TrackSearchAsync(SearchHistory history)
    {
        if (history.SearchedOnUtc == default)
            history.SearchedOnUtc = DateTime.UtcNow;
        if (history.CreatedOnUtc == default)
            history.CreatedOnUtc = history.SearchedOnUtc;
        return await _dbCentre.SearchHistory.InsertOneAsync(history);
    }

    /// <summary>Marks the search's result as clicked (and which product); false when the search is not found</summary>
    public async Task<bool> UpdateSearchClickAsync(DbObjectId searchHistoryId, DbObjectId? clickedProductId)
    {
        var result = await _dbCentre.GetCollection<SearchHistory>().UpdateOneAsync(h => h.Id == searchHistoryId,
            Builders<SearchHistory>.Update.Set(h => h.ResultClicked, true).Set(h => h.ClickedProductId, clickedProductId)
                .Set(h => h.UpdatedOnUtc, DateTime.UtcNow));
        return result.MatchedCount > 0;
    }

    /// <summary>The customer's latest searches on the merchant's shop, newest first</summary>
    public Task<List<SearchHistory>> GetCustomerSearchHistoryAsync(DbObjectId customerId, DbObjectId merchantId, int limit)
    {
        DbObjectId? customer = customerId;
        var searches = _dbCentre.SearchHistory.Where(h => h.CustomerId == customer && h.OwnerMerchantId == merchantId)
            .OrderByDescending(h => h.SearchedOnUtc).OrderByDescending(h => h.Id);
        return (limit > 0 ? searches.Take(limit) : searches).ToListAsync();
    }

    /// <summary>
    /// Stores the suggestion: by its Id when it has one, otherwise over the merchant's suggestion with the same text and
    /// type (so reruns of the catalogue generation add no copies), or as a new one
    /// </summary>
    public async Task<SearchSuggestion> UpsertSuggestionAsync(SearchSuggestion suggestion)
    {
        var suggestions = _dbCentre.GetQuery<SearchSuggestion>();
        if (suggestion.Id.IsEmpty)
        {
            var existing = await suggestions.Where(s => s.OwnerMerchantId == suggestion.OwnerMerchantId &&
                                                        s.Suggestion == suggestion.Suggestion && s.Type == suggestion.Type)
                .FirstOrDefaultAsync();
            if (existing == null)
            {
                suggestion.CreatedOnUtc = suggestion.CreatedOnUtc == default ? DateTime.UtcNow : suggestion.CreatedOnUtc;
                return await suggestions.InsertOneAsync(suggestion);
            }
            suggestion.Id = existing.Id;
            suggestion.CreatedOnUtc = existing.CreatedOnUtc;
        }
        if (suggestion.CreatedOnUtc == default)
            suggestion.CreatedOnUtc = DateTime.UtcNow;
        suggestion.UpdatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<SearchSuggestion>().ReplaceAsync(suggestion);
        return suggestion;
    }

    public Task<bool> DeleteSuggestionAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<SearchSuggestion>().Where(s => s.Id == id && s.OwnerMerchantId == merchantId).DeleteOneAsync();

    /// <summary>A page (from 1) of the merchant's suggestions of the type and active flag (each when given), with the total</summary>
    public async Task<(List<SearchSuggestion>, int)> GetSuggestionsByMerchantAsync(DbObjectId merchantId, SearchSuggestionType? type,
        bool? isActive, int page, int limit)
    {
        MongoQuery<SearchSuggestion> Filter()
        {
            var query = _dbCentre.GetQuery<SearchSuggestion>().Where(s => s.OwnerMerchantId == merchantId);
            if (type != null)
                query.Where(s => s.Type == type);
            if (isActive != null)
                query.Where(s => s.IsActive == isActive);
            return query;
        }

        var total = await Filter().CountAsync();
        var items = Filter().OrderByDescending(s => s.Priority).OrderBy(s => s.Suggestion);
        if (limit > 0)
            items.Skip(Math.Max(page - 1, 0) * limit).Take(limit);
        return (await items.ToListAsync(), (int)total);
    }
}
