/*
 * Declares an account service with no operations, and its constructor takes a customer repository.
 */
using TorroZo.Data.Repositories.Accounts;

namespace TorroZo.Services.Accounts;

public class CustomerService : IOEliteService
{
    public CustomerService(CustomerRepository customerRepository)
    {
    }
}
