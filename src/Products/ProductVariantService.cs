/*
 * Serves the variants of one product by checking the query and then handing it to the core lookup
 * with a fetch action. That action reads the repository and caches a non-empty result under the
 * same query object.
 */
using TorroZo.Common.Products;
using TorroZo.Data.Repositories.Products;
using TorroZo.Restme;
using TorroZo.Services;
namespace TorroZo.Services.Products;

public class ProductVariantService : IOEliteService
{
    private readonly OeCore _oeCore;
    private TorroZo.Data.Repositories.Products.ProductVariantRepository _productVariantRepository;
    
    public ProductVariantService(OeCore oeCore, 
        TorroZo.Data.Repositories.Products.ProductVariantRepository productVariantRepository
    )
    {
        _oeCore = oeCore;
        _productVariantRepository = productVariantRepository;
    }
    
    public Task<ProductVariantCollection> GetProductVariantsAsync(
        ProductVariantQuery productVariantQuery)
    {
        // A zero or negative product id is rejected before any lookup or caching is attempted.
        if (productVariantQuery.ProductId <= 0)
            throw new ArgumentException("Invalid product id", "ProductId");
        
        return _oeCore.FindmeAsync<ProductVariantCollection>(productVariantQuery,
            withEmptyDataResult: false,
            fetchInBackground: true, 
            fetchAction: async () =>
            {
                var data = await _productVariantRepository.GetProductVariantsAsync(productVariantQuery);
                // Empty results are returned but not cached, so the next request for that product
                // reads the repository again.
                if (data.Count > 0)
                    await _oeCore.CachemeAsync(productVariantQuery, data, updateIntervalInMinutes: 3);
                return data;
            });
    }
}
