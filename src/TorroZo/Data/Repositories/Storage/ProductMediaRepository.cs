using TorroZo.Common.Storage;

namespace TorroZo.Data.Repositories.Storage;

/// <summary>
/// The media shown with legacy products
/// </summary>
public class ProductMediaRepository
{
    private readonly DbCentre _dbCentre;

    public ProductMediaRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The product's media in display order</summary>
    public async Task<ProductMediaCollection> GetProductMediaAsync(ProductMediaQuery query)
    {
        var media = new ProductMediaCollection();
        media.AddRange(await _dbCentre.GetQuery<ProductMedia>().Where(m => m.ProductId == query.ProductId)
            .OrderBy(m => m.DisplayOrder).ToListAsync());
        return media;
    }
}
