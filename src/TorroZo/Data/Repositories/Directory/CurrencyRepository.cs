using TorroZo.Common.Directory;

namespace TorroZo.Data.Repositories.Directory;

/// <summary>
/// Currencies; a query's SiteId/AccountId (above 0) keeps those enabled for that legacy site/account
/// </summary>
public class CurrencyRepository
{
    private readonly DbCentre _dbCentre;

    public CurrencyRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>A page (PageSize 0 or less: all) in the query's sort order</summary>
    public async Task<CurrencyCollection> GetCurrenciesAsync(CurrencyQuery query)
    {
        var find = _dbCentre.GetQuery<Currency>().OrderBy(query.Sort);
        if (query.SiteId > 0)
            find.Where(c => c.SiteIds.Contains(query.SiteId));
        if (query.AccountId > 0)
            find.Where(c => c.AccountIds.Contains(query.AccountId));
        if (query.PageSize > 0)
            find.Skip(query.PageIndex * query.PageSize).Take(query.PageSize);
        var currencies = new CurrencyCollection();
        currencies.AddRange(await find.ToListAsync());
        return currencies;
    }
}
