using TorroZo.Common.Directory;

namespace TorroZo.Data.Repositories.Directory;

/// <summary>
/// Countries; a query's SiteId/AccountId (above 0) keeps those enabled for that legacy site/account
/// </summary>
public class CountryRepository
{
    private readonly DbCentre _dbCentre;

    public CountryRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public Task<Country?> GetCountryByIdAsync(DbObjectId id) =>
        _dbCentre.GetQuery<Country>().Where(c => c.Id == id).FirstOrDefaultAsync();

    /// <summary>A page (PageSize 0 or less: all) in the query's sort order</summary>
    public async Task<CountryCollection> GetCountriesAsync(CountryQuery query)
    {
        var find = _dbCentre.GetQuery<Country>().OrderBy(query.Sort);
        if (query.SiteId > 0)
            find.Where(c => c.SiteIds.Contains(query.SiteId));
        if (query.AccountId > 0)
            find.Where(c => c.AccountIds.Contains(query.AccountId));
        if (query.PageSize > 0)
            find.Skip(query.PageIndex * query.PageSize).Take(query.PageSize);
        var countries = new CountryCollection();
        countries.AddRange(await find.ToListAsync());
        return countries;
    }
}
