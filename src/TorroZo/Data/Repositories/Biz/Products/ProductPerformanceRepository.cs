using TorroZo.Common.Biz.Products;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Biz.Products;

/// <summary>
/// The sales, views and reviews of the Biz catalogue's products; each record's Overview holds the figures
/// </summary>
public class ProductPerformanceRepository
{
    private readonly DbCentre _dbCentre;

    public ProductPerformanceRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>
    /// The performance of the products the query names (merchant, statuses, categories, ids), sorted by the Overview
    /// figures the Sort names ("SalesCount desc, WebViewCount desc") and at most PageSize (no limit when &lt;= 0)
    /// </summary>
    public async Task<ProductPerformanceCollection> GetProductPerformancesAsync(ProductQuery query)
    {
        var collection = new ProductPerformanceCollection();
        var productIds = await GetProductIdsAsync(query);
        if (productIds.Length == 0)
            return collection;
        var performances = _dbCentre.GetQuery<ProductPerformance>().Where(p => productIds.Contains(p.ProductId))
            .OrderBy(ToOverviewSort(query.Sort));
        if (query.PageSize > 0)
            performances.Take(query.PageSize);
        collection.AddRange(await performances.ToListAsync());
        return collection;
    }

    /// <summary>
    /// The performance of the queried products summed per product category (with the category's record), sorted by
    /// SalesCount / WebViewCount as the Sort says and at most PageSize (no limit when &lt;= 0)
    /// </summary>
    public async Task<ProductCategoryPerformanceCollection> GetProductCategoryPerformanceAsync(ProductQuery query)
    {
        var collection = new ProductCategoryPerformanceCollection();
        if (query.ProductIds is { Length: 0 })
            return collection;
        var categoryOf = (await ProductRepository.Query(_dbCentre, query).Where(p => p.ProductCategoryId != null).ToListAsync())
            .ToDictionary(p => p.Id, p => p.ProductCategoryId!.Value);
        if (categoryOf.Count == 0)
            return collection;
        var productIds = categoryOf.Keys.ToArray();
        var performances = await _dbCentre.GetQuery<ProductPerformance>().Where(p => productIds.Contains(p.ProductId)).ToListAsync();
        var categoryIds = categoryOf.Values.Distinct().ToArray();
        var records = (await _dbCentre.ProductCategories.Where(c => categoryIds.Contains(c.Id)).ToListAsync()).ToDictionary(c => c.Id);
        IEnumerable<ProductCategoryPerformance> categories = performances.GroupBy(p => categoryOf[p.ProductId])
            .Select(g => new ProductCategoryPerformance
            {
                Category = records.GetValueOrDefault(g.Key) ?? new ProductCategory { Id = g.Key, OwnerMerchantId = query.OwnerMerchantId ?? DbObjectId.Empty },
                SalesCount = g.Sum(p => p.Overview?.SalesCount ?? 0),
                WebViewCount = g.Sum(p => p.Overview?.WebViewCount ?? 0)
            });
        foreach (var part in (query.Sort ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Reverse())
        {
            Func<ProductCategoryPerformance, int> key = part.StartsWith(nameof(ProductCategoryPerformance.WebViewCount), StringComparison.OrdinalIgnoreCase)
                ? c => c.WebViewCount : c => c.SalesCount;
            categories = part.EndsWith("desc", StringComparison.OrdinalIgnoreCase) ? categories.OrderByDescending(key) : categories.OrderBy(key);
        }
        collection.AddRange(query.PageSize > 0 ? categories.Take(query.PageSize) : categories);
        return collection;
    }

    private async Task<DbObjectId[]> GetProductIdsAsync(ProductQuery query)
    {
        if (query.ProductIds is { Length: 0 })
            return [];
        return (await ProductRepository.Query(_dbCentre, query).ToListAsync()).Select(p => p.Id).ToArray();
    }

    /// <summary>"SalesCount desc, LastWebViewOnUtc desc" to the fields of the record's Overview ("overview.sales_count desc, ...")</summary>
    private static string ToOverviewSort(string? sort) => string.Join(", ",
        (sort ?? string.Empty).Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Select(part =>
        {
            var words = part.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var property = typeof(ProductPerformanceOverview).GetProperties().FirstOrDefault(p =>
                string.Equals(p.Name, words[0].Replace("_", ""), StringComparison.OrdinalIgnoreCase));
            if (property == null)
                return part;
            var field = MongoDbCentre.GetFieldName(typeof(ProductPerformance), nameof(ProductPerformance.Overview)) + "." +
                        MongoDbCentre.GetFieldName(typeof(ProductPerformanceOverview), property.Name);
            return string.Join(' ', words.Skip(1).Prepend(field));
        }));
}
