namespace TorroZo.Data.Repositories.Accounts;

/// <summary>
/// Legacy customers; CustomerService takes it and calls nothing on it yet
/// </summary>
public class CustomerRepository
{
    private readonly DbCentre _dbCentre;

    public CustomerRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }
}
