using TorroZo.Common.Sites;

namespace TorroZo.Data.Repositories.Sites;

/// <summary>
/// URL routes of legacy sites
/// </summary>
public class SiteRouteRepository
{
    private readonly DbCentre _dbCentre;

    public SiteRouteRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The route of a site at a path</summary>
    public async Task<SiteRoute?> GetSiteRouteAsync(SiteRouteQuery query) =>
        await _dbCentre.GetQuery<SiteRoute>()
            .Where(r => r.SiteId == query.SiteId && r.UrlExpression == query.UrlExpression)
            .FirstOrDefaultAsync();

    /// <summary>The routes of a site's product when ProductId is given, otherwise those at the path</summary>
    public async Task<SiteRouteCollection> GetSiteRoutesAsync(SiteRouteQuery query)
    {
        var dbQuery = _dbCentre.GetQuery<SiteRoute>().Where(r => r.SiteId == query.SiteId);
        if (query.ProductId > 0)
            dbQuery.Where(r => r.ProductId == query.ProductId);
        else
            dbQuery.Where(r => r.UrlExpression == query.UrlExpression);
        var routes = new SiteRouteCollection();
        routes.AddRange(await dbQuery.ToListAsync());
        return routes;
    }
}
