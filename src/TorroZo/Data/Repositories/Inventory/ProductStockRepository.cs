using TorroZo.Common.Inventory;

namespace TorroZo.Data.Repositories.Inventory;

/// <summary>
/// Stock levels of legacy products
/// </summary>
public class ProductStockRepository
{
    private readonly DbCentre _dbCentre;

    public ProductStockRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The stock levels of a product (of the account, when AccountId is given)</summary>
    public async Task<ProductStockCollection> GetProductStockLevelsAsync(ProductStockQuery query)
    {
        var dbQuery = _dbCentre.GetQuery<ProductStockLevel>().Where(s => s.ProductId == query.ProductId);
        if (query.AccountId > 0)
            dbQuery.Where(s => s.AccountId == query.AccountId);
        var levels = new ProductStockCollection();
        levels.AddRange(await dbQuery.ToListAsync());
        return levels;
    }
}
