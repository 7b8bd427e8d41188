/*
 * Looks up tier prices for a product or variant query. The query goes to the core's FindmeAsync
 * together with a local loader, which reads the repository and caches non-empty results under that
 * same query.
 */
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Global;
using TorroZo.Data.Repositories.Biz.Products;

namespace TorroZo.Services.Biz.Products;

public class PriceService: IOEliteService
{
    private OeCore _oeCore;
    private readonly TierPriceRepository  _tierPriceRepository;

    public PriceService(OeCore oeCore, TierPriceRepository tierPriceRepository)
    {
        _oeCore = oeCore;
        _tierPriceRepository = tierPriceRepository;
    }

    public Task<PriceCollection> GetPricesAsync(PriceQuery priceQuery)
    {
        // At least one of ProductId or ProductVariantId must be set, so a query that carries only
        // a variant id still passes.
        if (priceQuery.ProductId.IsNullOrEmpty() && priceQuery.ProductVariantId.IsNullOrEmpty())
        {
            throw new ArgumentException("Invalid product id", nameof(priceQuery.ProductId));
        }
        
        return _oeCore.FindmeAsync<PriceCollection>(priceQuery, false, true, null, _fetch);
        async Task<PriceCollection> _fetch()
        {
            var data =  await _tierPriceRepository.GetTierPricesAsync(priceQuery);
            if (data.Count > 0)
            {
                // Only non-empty results are cached; an empty collection is returned to the caller
                // but not stored.
                await _oeCore.CachemeAsync(priceQuery, data, 3, 86400);
            }
            return data;
        }
    }
}
