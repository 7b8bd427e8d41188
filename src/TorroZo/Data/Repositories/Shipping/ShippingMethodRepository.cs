using TorroZo.Common.Shipping;

namespace TorroZo.Data.Repositories.Shipping;

/// <summary>
/// Legacy shipping methods
/// </summary>
public class ShippingMethodRepository
{
    private readonly DbCentre _dbCentre;

    public ShippingMethodRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The methods enabled for the site and account (a 0 id filters nothing), in display order</summary>
    public async Task<ShippingMethodCollection> GetShippingMethodsAsync(ShippingMethodQuery query)
    {
        var dbQuery = _dbCentre.GetQuery<ShippingMethod>();
        if (query.SiteId > 0)
            dbQuery.Where(m => m.SiteIds.Contains(query.SiteId));
        if (query.AccountId > 0)
            dbQuery.Where(m => m.AccountIds.Contains(query.AccountId));
        var methods = new ShippingMethodCollection();
        methods.AddRange(await dbQuery.OrderBy(m => m.DisplayOrder).ToListAsync());
        return methods;
    }
}
