using TorroZo.Common.Biz.Products;

namespace TorroZo.Data.Repositories.Biz.Products;

/// <summary>
/// The prices of the Biz catalogue's products and variants
/// </summary>
public class TierPriceRepository
{
    private readonly DbCentre _dbCentre;

    public TierPriceRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The prices of the product and/or variant (each when given), by purpose, then from the lowest unit price up</summary>
    public async Task<PriceCollection> GetTierPricesAsync(PriceQuery query)
    {
        var prices = _dbCentre.GetQuery<Price>();
        if (query.ProductId != null)
            prices.Where(p => p.ProductId == query.ProductId);
        if (query.ProductVariantId != null)
            prices.Where(p => p.ProductVariantId == query.ProductVariantId);
        var collection = new PriceCollection();
        collection.AddRange(await prices.OrderBy(p => p.PricePurpose).OrderBy(p => p.UnitPrice).ToListAsync());
        return collection;
    }
}
