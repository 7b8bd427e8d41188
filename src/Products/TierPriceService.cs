/*
 * Serves tier prices for a product or a product variant in the same way as the variant service: it
 * checks the query, then hands the core lookup a fetch action that caches non-empty repository
 * results for three minutes.
 */
using TorroZo.Common.Products;
using TorroZo.Data.Repositories.Products;
using TorroZo.Restme;
using TorroZo.Services;
namespace TorroZo.Services.Products;

public class TierPriceService : IOEliteService
{
    private readonly OeCore _oeCore;
    private TierPriceRepository _tierPriceRepository;
    
    public TierPriceService(OeCore oeCore, 
        TierPriceRepository tierPriceRepository
    )
    {
        _oeCore = oeCore;
        _tierPriceRepository = tierPriceRepository;
    }

    public Task<TierPriceCollection> GetTierPricesAsync(TierPriceQuery tierPriceQuery)
    {
        // The call throws only when both ids are present and zero or negative, so a ProductId of 0
        // with a ProductVariantId of 5 still passes.
        if (tierPriceQuery?.ProductId is <= 0 && tierPriceQuery?.ProductVariantId is <= 0)
            throw new ArgumentException("Invalid product id", "ProductId");
        
        return _oeCore.FindmeAsync<TierPriceCollection>(tierPriceQuery,
            withEmptyDataResult: false,
            fetchInBackground: true,
            fetchAction: async () =>
            {
                var data = await _tierPriceRepository.GetTierPricesAsync(tierPriceQuery);
                // Caching is skipped for an empty result, so a missing price list is fetched again
                // on each call.
                if (data.Count > 0)
                    await _oeCore.CachemeAsync(tierPriceQuery, data, updateIntervalInMinutes: 3);
                return data;
            });
    }
}
