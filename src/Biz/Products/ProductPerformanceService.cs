/*
 * Serves product performance and per-category performance for a product query, with no validation
 * of that query. Each method hands the query to the core's FindmeAsync along with a local loader.
 * The loader reads the repository and, when the result holds at least one entry, caches it under
 * the same query object it was given.
 */
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Global;
using TorroZo.Data.Repositories.Biz.Products;

namespace TorroZo.Services.Biz.Products;

public class ProductPerformanceService: IOEliteService 
{
    private OeCore _oeCore;
    private readonly ProductPerformanceRepository _productPerformanceRepository;

    public ProductPerformanceService(OeCore oeCore,  ProductPerformanceRepository productPerformanceRepository)
    {
        _oeCore = oeCore;
        _productPerformanceRepository = productPerformanceRepository;
    }

    public Task<ProductPerformanceCollection> GetProductPerformancesAsync(ProductQuery productPerformanceQuery)
    {
        return _oeCore.FindmeAsync<ProductPerformanceCollection>(productPerformanceQuery, false, true, null, _fetch);
        
        async Task<ProductPerformanceCollection> _fetch()
        {
        var data  =  await _productPerformanceRepository.GetProductPerformancesAsync(productPerformanceQuery);
        if(data.Count > 0)
        {
            await _oeCore.CachemeAsync<ProductPerformanceCollection>(productPerformanceQuery, data, 3, 86400);
            }
        return data;
        }
    }

    public Task<ProductCategoryPerformanceCollection> GetProductCategoryPerformanceAsync(ProductQuery query)
    {
        // This takes the same query type as GetProductPerformancesAsync but returns a different
        // result type, which is inferred here from _fetch rather than written out.
        return _oeCore.FindmeAsync(query, false, true, null, _fetch);

        async Task<ProductCategoryPerformanceCollection> _fetch()
        {
            var data = await _productPerformanceRepository.GetProductCategoryPerformanceAsync(query);
            if (data.Count > 0)
            {
                await _oeCore.CachemeAsync(query, data, 3, 86400);
            }
            return data;
        }
    }
}
