using TorroZo.Common.Sites;

namespace TorroZo.Data.Repositories.Sites;

/// <summary>
/// Navigation items (categories) of legacy sites
/// </summary>
public class SiteNavigationItemRepository
{
    private readonly DbCentre _dbCentre;

    public SiteNavigationItemRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The items of a site, or, with a ProductId, those the product is filed under; in display order</summary>
    public async Task<OSiteNavigationItemCollection> GetSiteNavigationItemsAsync(OSiteNavigationItemQuery query)
    {
        var dbQuery = _dbCentre.GetQuery<OSiteNavigationItem>();
        if (query.SiteId > 0)
            dbQuery.Where(i => i.SiteId == query.SiteId);
        if (query.ProductId > 0)
            dbQuery.Where(i => i.ProductIds.Contains(query.ProductId));
        var items = new OSiteNavigationItemCollection();
        items.AddRange(await dbQuery.OrderBy(i => i.DisplayOrder).ToListAsync());
        return items;
    }
}
