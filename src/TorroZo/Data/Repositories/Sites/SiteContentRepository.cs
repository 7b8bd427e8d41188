/*
 * Looks up a legacy site's content block by its legacy numeric id through a DbCentre query.
 */
using TorroZo.Common.Sites;

namespace TorroZo.Data.Repositories.Sites;

/// <summary>
/// Content blocks of legacy sites
/// </summary>
public class SiteContentRepository
{
    private readonly DbCentre _dbCentre;

    public SiteContentRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>
    /// Matches on LegacyId, not on Id.
    /// </summary>
    public async Task<SiteContent> GetSiteContentByIdAsync(long id) =>
        await _dbCentre.GetQuery<SiteContent>().Where(c => c.LegacyId == id).FirstOrDefaultAsync();
}
