/*
 * Passes straight through to the country repository: a query returns a country collection, and a
 * lookup by id returns one country or null.
 */
using TorroZo.Common.Directory;
using TorroZo.Data.Repositories.Directory;

namespace TorroZo.Services.Directory;

public class CountryService : IOEliteService
{
    
    private readonly CountryRepository _countryRepository;
    
    public CountryService(CountryRepository countryRepository)
    {
        _countryRepository = countryRepository;
    }
    
    public async Task<CountryCollection> GetCountriesAsync(CountryQuery countryQuery)
    {
        return await _countryRepository.GetCountriesAsync(countryQuery);
    }
    
    public async Task<Country?> GetCountryByIdAsync(DbObjectId countryId)
    {
        return await _countryRepository.GetCountryByIdAsync(countryId);
    }
}
