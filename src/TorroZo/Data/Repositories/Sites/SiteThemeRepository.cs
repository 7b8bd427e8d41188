/*
 * Fetches a legacy site's theme by its legacy numeric id through a DbCentre query.
 */
using TorroZo.Common.Sites;

namespace TorroZo.Data.Repositories.Sites;

/// <summary>
/// Themes of legacy sites
/// </summary>
public class SiteThemeRepository
{
    private readonly DbCentre _dbCentre;

    public SiteThemeRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>
    /// Filters on LegacyId with no ordering, so duplicate ids give whichever comes first.
    /// </summary>
    public async Task<SiteTheme> GetSiteThemeAsync(long id) =>
        await _dbCentre.GetQuery<SiteTheme>().Where(t => t.LegacyId == id).FirstOrDefaultAsync();
}
