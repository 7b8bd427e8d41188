/*
 * Passes a currency query straight to the currency repository and returns its collection, with no
 * filtering or checks of its own.
 */
using TorroZo.Common.Directory;
using TorroZo.Data.Repositories.Directory;

namespace TorroZo.Services.Directory;

public class CurrencyService : IOEliteService
{
    
    private readonly CurrencyRepository _currencyRepository;
    
    public CurrencyService(CurrencyRepository currencyRepository)
    {
        _currencyRepository = currencyRepository;
    }
    
    public async Task<CurrencyCollection> GetCurrenciesAsync(CurrencyQuery currencyQuery)
    {
        return await _currencyRepository.GetCurrenciesAsync(currencyQuery);
    }
}
