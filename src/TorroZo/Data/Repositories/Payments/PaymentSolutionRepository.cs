using TorroZo.Common.Payments;

namespace TorroZo.Data.Repositories.Payments;

/// <summary>
/// Payment solutions offered on legacy sites
/// </summary>
public class PaymentSolutionRepository
{
    private readonly DbCentre _dbCentre;

    public PaymentSolutionRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The solutions enabled for the site and account (a 0 id filters nothing)</summary>
    public async Task<PaymentSolutionCollection> GetPaymentSolutionsAsync(PaymentSolutionQuery query)
    {
        var dbQuery = _dbCentre.GetQuery<PaymentSolution>();
        if (query.SiteId > 0)
            dbQuery.Where(p => p.SiteIds.Contains(query.SiteId));
        if (query.AccountId > 0)
            dbQuery.Where(p => p.AccountIds.Contains(query.AccountId));
        var solutions = new PaymentSolutionCollection();
        solutions.AddRange(await dbQuery.ToListAsync());
        return solutions;
    }
}
