using TorroZo.Common.Biz.Inventory;

namespace TorroZo.Data.Repositories.Biz.Inventory;

/// <summary>
/// The log of changes made to stock records
/// </summary>
public class ProductStockOperationLogRepository
{
    private readonly DbCentre _dbCentre;

    public ProductStockOperationLogRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The operations on a stock record, newest first; limit &lt;= 0 means no limit</summary>
    public Task<List<ProductStockOperationLog>> GetByProductStockIdAsync(DbObjectId productStockId, int skip, int limit)
    {
        var query = _dbCentre.GetQuery<ProductStockOperationLog>().Where(l => l.ProductStockId == productStockId)
            .OrderByDescending(l => l.CreatedOnUtc).OrderByDescending(l => l.Id).Skip(Math.Max(0, skip));
        if (limit > 0)
            query.Take(limit);
        return query.ToListAsync();
    }

    public async Task<ProductStockOperationLog> CreateAsync(ProductStockOperationLog log)
    {
        if (log.CreatedOnUtc == default)
            log.CreatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<ProductStockOperationLog>().InsertOneAsync(log);
    }
}
