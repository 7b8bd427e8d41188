/*
 * Lists the variants of one product and hands them back as a collection; ProductRepository
 * delegates its variant reads here.
 */
using TorroZo.Common.Products;

namespace TorroZo.Data.Repositories.Products;

public class ProductVariantRepository
{
    private readonly DbCentre _dbCentre;

    public ProductVariantRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public async Task<ProductVariantCollection> GetProductVariantsAsync(ProductVariantQuery query)
    {
        var variants = _dbCentre.GetQuery<ProductVariant>().Where(v => v.ProductId == query.ProductId);
        // An AccountId of 0 or less keeps variants of every account.
        if (query.AccountId > 0)
            variants.Where(v => v.AccountId == query.AccountId);
        var collection = new ProductVariantCollection();
        collection.AddRange(await variants.ToListAsync());
        return collection;
    }
}
