/*
 * Returns stock levels for one product: it checks the product id, then passes the query to
 * OeCore.FindmeAsync with cacheEnabled set and a fallback that reads from ProductStockRepository
 * and calls CachemeAsync only when the result holds at least one item.
 */
using TorroZo.Common.Inventory;
using TorroZo.Data.Repositories.Inventory;

namespace TorroZo.Services.Inventory;

public class ProductStockService: IOEliteService
{
    private OeCore _oeCore;
    private ProductStockRepository _productStockRepository;

    public ProductStockService(OeCore oeCore, ProductStockRepository productStockRepository)
    {
        _oeCore = oeCore;
        _productStockRepository = productStockRepository;
    }

    public Task<ProductStockCollection> GetProductStockLevelsAsync(ProductStockQuery query)
    {
        // A zero or negative ProductId throws ArgumentException before any cache or repository
        // call.
        if (query.ProductId <= 0)
            throw new ArgumentException("invalid product id", nameof(query.ProductId));

        return _oeCore.FindmeAsync(query, customModelBinding: false, cacheEnabled:true, customQueryFunction: async () =>
        {
            var data = await _productStockRepository.GetProductStockLevelsAsync(query);
            
            if (data.Count > 0)
                await _oeCore.CachemeAsync(query, data);            

            return data;
        });
    }
    
}
