/*
 * Serves country, currency and language reference data from their repositories. Each list method
 * asks for page 0 with a page size of 1000, sorted by name. Every single-item lookup loads that
 * whole list again and searches it in memory, so each call goes back to the repository.
 * GetAllDirectoryDataAsync runs the three list loads concurrently and bundles them with a
 * timestamp.
 */
using TorroZo.Common.Directory;
using TorroZo.Common.Global;
using TorroZo.Data.Repositories.Directory;

namespace TorroZo.Services.Directory;

public class DirectoryService : IOEliteService
{
    private readonly OeCore _oeCore;
    private readonly CountryRepository _countryRepository;
    private readonly CurrencyRepository _currencyRepository;
    private readonly LanguageRepository _languageRepository;

    public DirectoryService(
        OeCore oeCore,
        CountryRepository countryRepository,
        CurrencyRepository currencyRepository,
        LanguageRepository languageRepository
    )
    {
        _oeCore = oeCore;
        _countryRepository = countryRepository;
        _currencyRepository = currencyRepository;
        _languageRepository = languageRepository;
    }

    public OeCore OeCore => _oeCore;

    public async Task<List<Country>> GetCountriesAsync()
    {
        // Only page 0 is requested, so every lookup below sees at most what this single page
        // returns.
        var countryQuery = new CountryQuery
        {
            PageIndex = 0,
            PageSize = 1000,
            Sort = "name asc"
        };

        return await _countryRepository.GetCountriesAsync(countryQuery);
    }

    public async Task<Country?> GetCountryAsync(string id)
    {
        var countries = await GetCountriesAsync();
        // Ids are matched by their string form, so the argument must be written exactly as the
        // id's ToString prints it; when nothing matches, the result is null.
        return countries.FirstOrDefault(x => x.Id.ToString() == id);
    }

    public async Task<Country?> GetCountryByIsoCodeAsync(string isoCode)
    {
        var countries = await GetCountriesAsync();
        // Exact, case-sensitive string comparison against either code, so a country is found by
        // its two-letter or its three-letter code.
        return countries.FirstOrDefault(x => x.TwoLetterIsoCode == isoCode || x.ThreeLetterIsoCode == isoCode);
    }


    public async Task<List<Currency>> GetCurrenciesAsync()
    {
        var currencyQuery = new CurrencyQuery
        {
            PageIndex = 0,
            PageSize = 1000,
            Sort = "name asc"
        };

        return await _currencyRepository.GetCurrenciesAsync(currencyQuery);
    }

    public async Task<Currency?> GetCurrencyAsync(string id)
    {
        var currencies = await GetCurrenciesAsync();
        return currencies.FirstOrDefault(x => x.Id.ToString() == id);
    }

    public async Task<Currency?> GetCurrencyByIsoCodeAsync(string isoCode)
    {
        var currencies = await GetCurrenciesAsync();
        // Only the three-letter code is checked.
        return currencies.FirstOrDefault(x => x.ThreeLetterCode == isoCode);
    }


    public async Task<List<Language>> GetLanguagesAsync()
    {
        var languageQuery = new LanguageQuery
        {
            PageIndex = 0,
            PageSize = 1000,
            Sort = "name asc"
        };

        return await _languageRepository.GetLanguagesAsync(languageQuery);
    }

    public async Task<Language?> GetLanguageAsync(string id)
    {
        var languages = await GetLanguagesAsync();
        return languages.FirstOrDefault(x => x.Id.ToString() == id);
    }

    public async Task<Language?> GetLanguageByIsoCodeAsync(string isoCode)
    {
        var languages = await GetLanguagesAsync();
        // The code may be the two-letter form or either three-letter form; the first match in name
        // order wins.
        return languages.FirstOrDefault(x =>
            x.Alpha2 == isoCode || x.Alpha3B == isoCode || x.Alpha3T == isoCode);
    }

    public async Task<DirectoryData> GetAllDirectoryDataAsync()
    {
        // All three tasks start before any await, so the fetches overlap; WhenAll rethrows a
        // failure from any of them, and the awaits below only read results that are already
        // finished.
        var countriesTask = GetCountriesAsync();
        var currenciesTask = GetCurrenciesAsync();
        var languagesTask = GetLanguagesAsync();

        await Task.WhenAll(countriesTask, currenciesTask, languagesTask);

        return new DirectoryData
        {
            Countries = await countriesTask,
            Currencies = await currenciesTask,
            Languages = await languagesTask,
            LastUpdatedUtc = DateTime.UtcNow
        };
    }
}

// Helper class for aggregate directory data
public class DirectoryData
{
    public List<Country> Countries { get; set; } = [];
    public List<Currency> Currencies { get; set; } = [];
    public List<Language> Languages { get; set; } = [];
    /// <summary>
    /// Set when the bundle is built, not taken from the data.
    /// </summary>
    public DateTime LastUpdatedUtc { get; set; }
}
