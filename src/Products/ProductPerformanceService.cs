/*
 * Serves product and product-category performance records for a ProductQuery by handing
 * OeCore.FindmeAsync the query together with a loader lambda. The loader reads from
 * ProductPerformanceRepository, passes a non-empty result to OeCore.CachemeAsync under the same
 * query object, and then returns it. Both methods follow this pattern and share only the two
 * injected dependencies.
 */
using TorroZo.Common.Products;
using TorroZo.Data.Repositories.Products;
using TorroZo.Restme;

namespace TorroZo.Services.Products;

public class ProductPerformanceService : IOEliteService
{
    private OeCore _oeCore;
    private ProductPerformanceRepository _productPerformanceRepository;

    public ProductPerformanceService(OeCore oeCore, ProductPerformanceRepository productPerformanceRepository)
    {
        _oeCore = oeCore;
        _productPerformanceRepository = productPerformanceRepository;
    }

    /// <summary>
    /// Get the product performance records for a query
    /// </summary>
    /// <param name="productPerformanceQuery"></param>
    /// <returns></returns>
    public Task<ProductPerformanceCollection> GetProductPerformancesAsync(ProductQuery productPerformanceQuery)
    {
        return _oeCore.FindmeAsync(productPerformanceQuery, jitSchedule: false, true, default, async () =>
        {
            var data = await _productPerformanceRepository.GetProductPerformancesAsync(productPerformanceQuery);
            // Only a collection with at least one row is passed to CachemeAsync; a zero-row result
            // is still returned to the caller but is never cached.
            if (data.Count > 0)
            {
                await _oeCore.CachemeAsync(productPerformanceQuery, data);
            }
            return data;
        });
    }
    public Task<ProductCategoryPerformanceCollection> GetProductCategoryPerformanceAsync(ProductQuery query)
    {
        // Same flow as GetProductPerformancesAsync, with the query object serving both as the
        // FindmeAsync argument and as the CachemeAsync key.
        return _oeCore.FindmeAsync(query, jitSchedule: false, true, default, async () =>
        {
            var data = await _productPerformanceRepository.GetProductCategoryPerformanceAsync(query);
            if (data.Count > 0)
            {
                await _oeCore.CachemeAsync(query, data);
            }
            return data;
        });
    }

 }
