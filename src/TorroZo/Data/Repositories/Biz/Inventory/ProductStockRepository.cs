using TorroZo.Common.Biz.Inventory;

namespace TorroZo.Data.Repositories.Biz.Inventory;

/// <summary>
/// Stock records of Biz products: available, reserved and allocated quantities per merchant, variant and location
/// </summary>
public class ProductStockRepository
{
    private readonly DbCentre _dbCentre;

    public ProductStockRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>
    /// The merchant's stock record of the product and variant (no variant when it is null); at the location when one
    /// is given, else the first record at any location
    /// </summary>
    public Task<ProductStock?> GetByProductIdAsync(DbObjectId productId, DbObjectId? variantId, DbObjectId merchantId,
        DbObjectId? locationId = null)
    {
        var query = _dbCentre.GetQuery<ProductStock>().Where(s => s.ProductId == productId && s.OwnerMerchantId == merchantId);
        if (variantId == null)
            query.Where(s => s.ProductVariantId == null);
        else
            query.Where(s => s.ProductVariantId == variantId);
        if (locationId != null)
            query.Where(s => s.LocationId == locationId);
        return query.OrderBy(s => s.CreatedOnUtc).FirstOrDefaultAsync();
    }

    /// <summary>Inserts a new record (its new Id is left on the instance) or replaces the stored one</summary>
    public async Task<ProductStock> SaveAsync(ProductStock stock)
    {
        if (stock.Id.IsEmpty)
        {
            if (stock.CreatedOnUtc == default)
                stock.CreatedOnUtc = DateTime.UtcNow;
            return await _dbCentre.GetQuery<ProductStock>().InsertOneAsync(stock);
        }
        stock.UpdatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<ProductStock>().ReplaceAsync(stock);
        return stock;
    }

    /// <summary>Every stock record of the product (all variants and locations)</summary>
    public async Task<ProductStockCollection> GetProductStockLevelsAsync(ProductStockQuery query)
    {
        var levels = new ProductStockCollection();
        levels.AddRange(await _dbCentre.GetQuery<ProductStock>().Where(s => s.ProductId == query.ProductId)
            .OrderBy(s => s.CreatedOnUtc).ToListAsync());
        return levels;
    }
}
