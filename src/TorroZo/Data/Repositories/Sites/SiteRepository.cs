using TorroZo.Common.Sites;

namespace TorroZo.Data.Repositories.Sites;

/// <summary>
/// Legacy storefronts
/// </summary>
public class SiteRepository
{
    private readonly DbCentre _dbCentre;

    public SiteRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The site one of whose host names is the given host (already normalised by the caller, e.g. "shop1")</summary>
    public async Task<Site> GetSiteByFqdnAsync(string fqdn) =>
        await _dbCentre.GetQuery<Site>().Where(s => s.HostNames.Contains(fqdn)).FirstOrDefaultAsync();
}
