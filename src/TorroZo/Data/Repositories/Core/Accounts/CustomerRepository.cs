/*
 * Reads one customer by id alone through DbCentre, with no merchant filter; null comes back when
 * no customer has that id.
 */
using TorroZo.Common.Core.Accounts;

namespace TorroZo.Data.Repositories.Core.Accounts;

/// <summary>
/// Merchants' customers
/// </summary>
public class CustomerRepository
{
    private readonly DbCentre _dbCentre;

    public CustomerRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public Task<Customer?> GetByIdAsync(DbObjectId id) =>
        _dbCentre.GetQuery<Customer>().Where(c => c.Id == id).FirstOrDefaultAsync();
}
