/*
 * Reads product performance rows, either per product or summed per product category. Category and
 * status filters are turned into product ids through the Product records. Per-product reads
 * resolve the ids in GetProductIdsAsync, then sort by the query's Sort string and page in the
 * database. Category reads load the matching products and map each LegacyId to its category. They
 * then fetch the performances of those ids and group, sum, sort and limit them in memory.
 */
using TorroZo.Common.Products;

namespace TorroZo.Data.Repositories.Products;

public class ProductPerformanceRepository
{
    private readonly DbCentre _dbCentre;

    public ProductPerformanceRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The performance of the queried products (by ids, none for an empty list, or the products of the categories), sorted and limited</summary>
    public async Task<ProductPerformanceCollection> GetProductPerformancesAsync(ProductQuery query)
    {
        var performances = _dbCentre.GetQuery<ProductPerformance>();
        // Null means no id filter. An empty array matches nothing, so an explicit empty
        // ProductIds, or categories with no products, returns an empty collection.
        var productIds = await GetProductIdsAsync(query);
        if (productIds != null)
            performances.Where(p => productIds.Contains(p.ProductId));
        performances.OrderBy(query.Sort);
        if (query.PageSize > 0)
            performances.Skip(query.PageIndex * query.PageSize).Take(query.PageSize);
        var collection = new ProductPerformanceCollection();
        collection.AddRange(await performances.ToListAsync());
        return collection;
    }

    /// <summary>Performance summed per product category, sorted by SalesCount / WebViewCount as asked and limited</summary>
    public async Task<ProductCategoryPerformanceCollection> GetProductCategoryPerformanceAsync(ProductQuery query)
    {
        var products = _dbCentre.GetQuery<Product>();
        if (query.CategoryIds?.Length > 0)
            products.Where(p => query.CategoryIds.Contains(p.ProductCategoryId));
        if (query.Statuses?.Length > 0)
            products.Where(p => query.Statuses.Contains(p.Status));
        // LegacyId must be unique among the loaded products, since ToDictionary rejects a
        // duplicate key.
        var categoryOf = (await products.ToListAsync()).ToDictionary(p => p.LegacyId, p => p.ProductCategoryId);
        // Only rows for the loaded products are fetched, so the categoryOf lookup in GroupBy
        // always finds a key.
        var performances = await _dbCentre.GetQuery<ProductPerformance>().Where(p => categoryOf.Keys.Contains(p.ProductId)).ToListAsync();
        IEnumerable<ProductCategoryPerformance> categories = performances.GroupBy(p => categoryOf[p.ProductId])
            .Select(g => new ProductCategoryPerformance
            {
                CategoryId = g.Key, SalesCount = g.Sum(p => p.SalesCount), WebViewCount = g.Sum(p => p.WebViewCount)
            });
        // Sort parts are applied from last to first, and each OrderBy is stable, so the first
        // listed part ends up as the main key. For example, "SalesCount desc, WebViewCount" orders
        // by SalesCount descending, with ties in WebViewCount ascending.
        foreach (var part in (query.Sort ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Reverse())
        {
            // Any part that does not start with WebViewCount sorts by SalesCount, whatever it
            // names.
            Func<ProductCategoryPerformance, int> key = part.StartsWith("WebViewCount", StringComparison.OrdinalIgnoreCase)
                ? c => c.WebViewCount : c => c.SalesCount;
            // A part ending in desc sorts descending; any other part sorts ascending.
            categories = part.EndsWith("desc", StringComparison.OrdinalIgnoreCase) ? categories.OrderByDescending(key) : categories.OrderBy(key);
        }
        var collection = new ProductCategoryPerformanceCollection();
        // Only the first PageSize categories are kept; PageIndex plays no part here.
        collection.AddRange(query.PageSize > 0 ? categories.Take(query.PageSize) : categories);
        return collection;
    }

    private async Task<long[]?> GetProductIdsAsync(ProductQuery query)
    {
        // Explicit ids win over categories, even when the array is empty.
        if (query.ProductIds != null)
            return query.ProductIds;
        // With no categories there is no filter, which null signals.
        if (!(query.CategoryIds?.Length > 0))
            return null;
        var products = await _dbCentre.GetQuery<Product>().Where(p => query.CategoryIds.Contains(p.ProductCategoryId)).ToListAsync();
        return products.Select(p => p.LegacyId).ToArray();
    }
}
