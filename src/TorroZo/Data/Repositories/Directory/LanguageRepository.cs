using TorroZo.Common.Directory;

namespace TorroZo.Data.Repositories.Directory;

/// <summary>
/// Languages; a query's SiteId/AccountId (above 0) keeps those enabled for that legacy site/account
/// </summary>
public class LanguageRepository
{
    private readonly DbCentre _dbCentre;

    public LanguageRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>A page (PageSize 0 or less: all) in the query's sort order</summary>
    public async Task<LanguageCollection> GetLanguagesAsync(LanguageQuery query)
    {
        var find = _dbCentre.GetQuery<Language>().OrderBy(query.Sort);
        if (query.SiteId > 0)
            find.Where(l => l.SiteIds.Contains(query.SiteId.Value));
        if (query.AccountId > 0)
            find.Where(l => l.AccountIds.Contains(query.AccountId.Value));
        if (query.PageSize > 0)
            find.Skip(query.PageIndex * query.PageSize).Take(query.PageSize);
        var languages = new LanguageCollection();
        languages.AddRange(await find.ToListAsync());
        return languages;
    }
}
