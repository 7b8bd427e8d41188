/*
 * Builds merchant data for callers by passing lookups, creation and search straight to the
 * merchant repository and by assembling a combined context view. GetMerchantContextAsync fetches
 * the merchant and then, one after another, its settings, currencies and languages, each of which
 * fetches the merchant again by the same id. Currencies and languages come from the full currency
 * and language lists rather than a per-merchant list, and the merchant is used only to flag the
 * default entry. Missing merchant values are replaced by fixed fallbacks that GetDefaultSettings
 * repeats.
 */
using TorroZo.Common.Core.Accounts;
using TorroZo.Common.Directory;
using TorroZo.Data.Repositories.Core.Accounts;
using TorroZo.Data.Repositories.Directory;
using System.Linq;

namespace TorroZo.Services.Core.Accounts;

/// <summary>
/// Service for merchant operations
/// </summary>
public class MerchantService : IOEliteService
{
    private readonly MerchantRepository _merchantRepository;
    private readonly CurrencyRepository _currencyRepository;
    private readonly LanguageRepository _languageRepository;

    public MerchantService(
        MerchantRepository merchantRepository,
        CurrencyRepository currencyRepository,
        LanguageRepository languageRepository)
    {
        _merchantRepository = merchantRepository;
        _currencyRepository = currencyRepository;
        _languageRepository = languageRepository;
    }

    /// <summary>
    /// Gets merchant by ID
    /// </summary>
    public Task<Merchant> GetMerchantAsync(DbObjectId merchantId)
    {
        // Returns whatever the repository yields; other methods in this class treat a null result
        // as merchant not found.
        return _merchantRepository.GetMerchantAccountAsync(merchantId);
    }

    /// <summary>
    /// Creates a new merchant
    /// </summary>
    public Task<Merchant> CreateMerchantAsync(Merchant merchant)
    {
        return _merchantRepository.CreateMerchantAsync(merchant);
    }

    /// <summary>
    /// Gets all active merchants
    /// </summary>
    public Task<List<Merchant>> GetAllActiveMerchantsAsync()
    {
        return _merchantRepository.GetAllActiveMerchantsAsync();
    }

    /// <summary>
    /// Gets merchants with query criteria
    /// </summary>
    public async Task<MerchantCollection> GetMerchantsAsync(MerchantQuery query)
    {
        // Awaiting here only unwraps the repository task; the query is passed on unchanged.
        return await _merchantRepository.SearchMerchantsAsync(query);
    }

    /// <summary>
    /// Gets merchant context (merchant + settings)
    /// </summary>
    public async Task<MerchantContextDto> GetMerchantContextAsync(DbObjectId merchantId)
    {
        // Unlike GetMerchantSettingsAsync, which falls back to defaults, a missing merchant here
        // fails the whole context request with an exception.
        var merchant = await GetMerchantAsync(merchantId);
        if (merchant == null)
        {
            throw new InvalidOperationException("Merchant not found");
        }

        // These three calls run in sequence, and each repeats the merchant lookup, so one context
        // build makes four merchant fetches by id.
        var settings = await GetMerchantSettingsAsync(merchantId);
        var currencies = await GetMerchantCurrenciesAsync(merchantId);
        var languages = await GetMerchantLanguagesAsync(merchantId);

        // Nullable merchant values fall back to other fields or to literals: CompanyName falls
        // back to Name, UpdatedDate to the creation time, and TenantId to the merchant's own id.
        // For example, a merchant with no tenant gets TenantId equal to its Id string. Dates use
        // the round-trip "O" format.
        var merchantDto = new MerchantContextDto
        {
            Merchant = new MerchantDto
            {
                Id = merchant.Id.ToString(),
                Name = merchant.Name,
                CompanyName = merchant.CompanyName ?? merchant.Name,
                Email = merchant.Email ?? string.Empty,
                Phone = merchant.Phone ?? string.Empty,
                Status = merchant.Status.ToString(),
                DefaultLanguage = merchant.DefaultLanguage?.Alpha2 ?? "en",
                DefaultCurrency = merchant.DefaultCurrency?.ThreeLetterCode ?? "USD",
                DefaultTimeZone = merchant.DefaultTimezone ?? "America/New_York",
                DefaultDatetimeFormat = merchant.DefaultDatetimeFormat ?? "MM/DD/YYYY",
                DefaultNumberFormat = merchant.DefaultNumberFormat ?? "1,234.56",
                BusinessType = merchant.BusinessType?.ToString() ?? "B2C",
                Industry = merchant.Industry ?? "General",
                Address = new AddressDto
                {
                    Address1 = merchant.Address?.AddressLine1 ?? string.Empty,
                    Address2 = merchant.Address?.AddressLine2,
                    City = merchant.Address?.TownCity ?? string.Empty,
                    State = merchant.Address?.StateProvince ?? string.Empty,
                    Country = merchant.Address?.Country ?? string.Empty,
                    ZipCode = merchant.Address?.ZipPostcode ?? string.Empty
                },
                SubscriptionPlan = merchant.SubscriptionPlan,
                SubscriptionStatus = merchant.SubscriptionStatus,
                SubscriptionExpiryDate = merchant.SubscriptionExpiryDate?.ToString("O"),
                Features = merchant.Features,
                WebsiteLimit = merchant.WebsiteLimit,
                ActiveWebsites = merchant.ActiveWebsites,
                CreatedDate = merchant.CreatedOnUtc.ToString("O"),
                UpdatedDate = merchant.UpdatedOnUtc?.ToString("O") ?? merchant.CreatedOnUtc.ToString("O"),
                OwnerId = merchant.OwnerId?.ToString() ?? string.Empty,
                TenantId = merchant.TenantId?.ToString() ?? merchant.Id.ToString()
            },
            Settings = settings,
            Currencies = currencies,
            Languages = languages
        };

        return merchantDto;
    }

    /// <summary>
    /// Gets merchant settings
    /// </summary>
    public async Task<MerchantSettings> GetMerchantSettingsAsync(DbObjectId merchantId)
    {
        // A missing merchant yields default settings here instead of an error.
        var merchant = await GetMerchantAsync(merchantId);
        if (merchant == null)
        {
            return GetDefaultSettings();
        }

        // Only the language, currency, time zone, datetime and number formats come from the
        // merchant, and DateFormat copies DefaultDatetimeFormat. Every other field is a fixed
        // literal matching GetDefaultSettings.
        return new MerchantSettings
        {
            DefaultLanguage = merchant.DefaultLanguage?.Alpha2 ?? "en",
            DefaultCurrency = merchant.DefaultCurrency?.ThreeLetterCode ?? "USD",
            DefaultTimeZone = merchant.DefaultTimezone ?? "America/New_York",
            DefaultDatetimeFormat = merchant.DefaultDatetimeFormat ?? "MM/DD/YYYY",
            DefaultNumberFormat = merchant.DefaultNumberFormat ?? "1,234.56",
            DateFormat = merchant.DefaultDatetimeFormat ?? "MM/DD/YYYY",
            TimeFormat = "12h",
            WeekStartDay = "sunday",
            FiscalYearStart = "01/01",
            DefaultTaxRate = 0,
            EmailNotifications = true,
            SmsNotifications = false,
            SystemAlerts = true,
            TwoFactorAuth = false,
            IpWhitelist = Array.Empty<string>(),
            SessionTimeout = 30
        };
    }

    /// <summary>
    /// Gets currencies supported by merchant
    /// </summary>
    public async Task<List<CurrencyDto>> GetMerchantCurrenciesAsync(DbObjectId merchantId)
    {
        // Query repository for all supported currencies
        var query = new CurrencyQuery
        {
            PageIndex = 0,
            PageSize = 1000,
            Sort = "name asc"
        };

        // Only the first page of up to 1000 currencies, sorted by name, is returned, so any
        // currencies beyond that count are left out.
        var currencies = await _currencyRepository.GetCurrenciesAsync(query);
        // If the merchant is not found, the null-conditional comparison below makes IsDefault
        // false for every currency instead of throwing.
        var merchant = await GetMerchantAsync(merchantId);

        // Symbol position, decimal places and separators are the same fixed values for every
        // currency. IsDefault is true only for the currency whose Id matches the merchant's
        // default currency Id, and IsActive holds only for Active status.
        return currencies
            .Select(c => new CurrencyDto
            {
                Code = c.ThreeLetterCode,
                Name = c.Name,
                Symbol = c.Display,
                SymbolPosition = "before",
                DecimalPlaces = 2,
                DecimalSeparator = ".",
                ThousandSeparator = ",",
                IsDefault = c.Id == merchant?.DefaultCurrency?.Id,
                IsActive = c.Status == EntityStatus.Active,
                RateToOeSterling = c.RateToOeSterling,
                UpdatedDate = c.UpdatedOnUtc
            })
            .ToList();
    }

    /// <summary>
    /// Gets languages supported by merchant
    /// </summary>
    public async Task<List<LanguageDto>> GetMerchantLanguagesAsync(DbObjectId merchantId)
    {
        // Query repository for all supported languages
        var query = new LanguageQuery
        {
            PageIndex = 0,
            PageSize = 1000,
            Sort = "name asc"
        };

        // As with currencies, this reads the first page of up to 1000 languages sorted by name,
        // with no merchant filter.
        var languages = await _languageRepository.GetLanguagesAsync(query);
        // A null merchant leaves every language with IsDefault false.
        var merchant = await GetMerchantAsync(merchantId);

        // NativeName is filled from Name, so both fields hold the same text.
        return languages
            .Select(l => new LanguageDto
            {
                Code = l.Alpha2,
                Name = l.Name,
                NativeName = l.Name,
                IsDefault = l.Id == merchant?.DefaultLanguage?.Id,
                IsActive = l.Status == EntityStatus.Active
            })
            .ToList();
    }

    /// <summary>
    /// Used only when the merchant lookup returns null. Its values must stay in step with the
    /// fallback literals in GetMerchantSettingsAsync and GetMerchantContextAsync, or a missing
    /// merchant would get different settings than a merchant with unset fields.
    /// </summary>
    private static MerchantSettings GetDefaultSettings()
    {
        return new()
        {
            DefaultLanguage = "en",
            DefaultCurrency = "USD",
            DefaultTimeZone = "America/New_York",
            DefaultDatetimeFormat = "MM/DD/YYYY",
            DefaultNumberFormat = "1,234.56",
            DateFormat = "MM/DD/YYYY",
            TimeFormat = "12h",
            WeekStartDay = "sunday",
            FiscalYearStart = "01/01",
            DefaultTaxRate = 0,
            EmailNotifications = true,
            SmsNotifications = false,
            SystemAlerts = true,
            TwoFactorAuth = false,
            IpWhitelist = Array.Empty<string>(),
            SessionTimeout = 30
        };
    }
}

/// <summary>
/// Merchant context data transfer object
/// </summary>
public class MerchantContextDto
{
    /// <summary>
    /// Merchant starts as an empty DTO while the other three properties stay null until assigned;
    /// GetMerchantContextAsync sets all four.
    /// </summary>
    public MerchantDto Merchant { get; set; } = new MerchantDto();
    public MerchantSettings Settings { get; set; }
    public List<CurrencyDto> Currencies { get; set; }
    public List<LanguageDto> Languages { get; set; }
}
