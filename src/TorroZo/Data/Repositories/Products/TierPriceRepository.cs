/*
 * Lists tier prices filtered by product, variant and price purposes, each filter applied only when
 * given. The prices are ordered by MinimumQuantity ascending so a caller can walk the quantity
 * breaks upward.
 */
using TorroZo.Common.Products;

namespace TorroZo.Data.Repositories.Products;

public class TierPriceRepository
{
    private readonly DbCentre _dbCentre;

    public TierPriceRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>A product's (or variant's) prices for the given purposes, from the smallest quantity up</summary>
    public async Task<TierPriceCollection> GetTierPricesAsync(TierPriceQuery query)
    {
        var prices = _dbCentre.GetQuery<TierPrice>();
        // With both ids null and no purposes, every tier price is returned.
        if (query.ProductId != null)
            prices.Where(p => p.ProductId == query.ProductId);
        if (query.ProductVariantId != null)
            prices.Where(p => p.ProductVariantId == query.ProductVariantId);
        if (query.PricePurposes?.Length > 0)
            prices.Where(p => query.PricePurposes.Contains(p.PricePurpose));
        var collection = new TierPriceCollection();
        collection.AddRange(await prices.OrderBy(p => p.MinimumQuantity).ToListAsync());
        return collection;
    }
}
