using TorroZo.Common.Websites;

namespace TorroZo.Data.Repositories.Websites;

/// <summary>
/// Themes of websites
/// </summary>
public class WebsiteThemeRepository
{
    private readonly DbCentre _dbCentre;

    public WebsiteThemeRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The theme with that id, or null</summary>
    public Task<WebsiteTheme> GetThemeAsync(DbObjectId id) =>
        _dbCentre.GetQuery<WebsiteTheme>().Where(t => t.Id == id).FirstOrDefaultAsync()!;
}
