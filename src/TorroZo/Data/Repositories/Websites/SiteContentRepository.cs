using TorroZo.Common.Websites;

namespace TorroZo.Data.Repositories.Websites;

/// <summary>
/// Content pieces of websites
/// </summary>
public class SiteContentRepository
{
    private readonly DbCentre _dbCentre;

    public SiteContentRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The content with that id, or null</summary>
    public Task<SiteContent> GetSiteContentByIdAsync(DbObjectId id) =>
        _dbCentre.GetQuery<SiteContent>().Where(c => c.Id == id).FirstOrDefaultAsync()!;
}
