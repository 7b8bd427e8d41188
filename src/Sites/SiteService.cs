/*
 * Finds a site from a host name and assembles what a storefront needs for it into one SiteData
 * bundle. GetSiteByFqdnAsync reduces the incoming host to a bare site key before it queries
 * SiteRepository. GetSiteBundledDataByFqdnAsync wraps that lookup in OeCore.FindmeAsync and, when
 * a site is found, queries the currency, country, shipping, payment, language, navigation, theme,
 * merchant and sales channel services one after another. Each of those queries is scoped by the
 * site's AccountId and LegacyId, and the finished bundle is cached under the fqdn string the
 * caller passed in.
 */
using System;
using System.Threading.Tasks;
using TorroZo.Common.Accounts;
using TorroZo.Common.Directory;
using TorroZo.Common.Payments;
using TorroZo.Common.Sites;
using TorroZo.Common.Shipping;
using TorroZo.Restme;
using TorroZo.Data.Repositories.Sites;
using TorroZo.Services.Accounts;
using TorroZo.Services.Directory;
using TorroZo.Services.Platform;
using TorroZo.Services.Sales;
using TorroZo.Services.Shipping;

namespace TorroZo.Services.Sites;

public class SiteService : IOEliteService
{
    private readonly OeCore _oeCore;
    private readonly CountryService _countryService;
    private readonly CurrencyService _currencyService;
    private readonly LanguageService _languageService;
    private readonly ShippingMethodService _shippingMethodService;
    private readonly PaymentSolutionService _paymentSolutionService;
    private readonly MerchantService _merchantService;
    private readonly SiteThemeService _siteThemeService;
    private readonly SalesChannelService _salesChannelService;
    private readonly SiteNavigationService _siteNavigationService;
    private readonly SiteRepository _siteRepository;

    public SiteService(OeCore oeCore, CountryService countryService, CurrencyService currencyService, LanguageService languageService, 
                    ShippingMethodService shippingMethodService, PaymentSolutionService paymentSolutionService, 
                    MerchantService merchantService, SiteThemeService siteThemeService, SalesChannelService salesChannelService,
                    SiteNavigationService siteNavigationService, SiteRepository siteRepository )
    {
        _oeCore = oeCore;
        _countryService = countryService;
        _currencyService = currencyService;
        _languageService = languageService;
        _shippingMethodService = shippingMethodService;
        _paymentSolutionService = paymentSolutionService;
        _merchantService = merchantService;
        _siteThemeService = siteThemeService;
        _salesChannelService = salesChannelService;
        _siteNavigationService = siteNavigationService;
        _siteRepository = siteRepository;
    }


    public Task<Site> GetSiteByFqdnAsync(string fqdn)
    {
        // A null or empty fqdn skips all parsing and yields a completed task holding null.
        if (fqdn.IsNotNullOrEmpty())
        {
            fqdn = fqdn.ToLower();
            Uri uri = new Uri("https://" + fqdn);
            fqdn = uri.Host;
            if (fqdn.StartsWith("www.")) fqdn = fqdn.Substring(4);
            if (fqdn.EndsWith(".localhost")) fqdn = fqdn.Substring(0, fqdn.Length - ".localhost".Length);
            
            // The environment suffixes are removed before the bare ".shopfront.example"; in the
            // reverse order "acme.beta.shopfront.example" would keep ".beta", but in this order it
            // becomes "acme". Replace removes a match anywhere in the string, not only at the end.
            fqdn = fqdn
                .Replace(".beta.shopfront.example", string.Empty)
                .Replace(".uat.shopfront.example", string.Empty)
                .Replace(".dev.shopfront.example", string.Empty)
                .Replace(".shopfront.example", string.Empty);

            return _siteRepository.GetSiteByFqdnAsync(fqdn);
        }
        return Task.FromResult<Site>(null);
    }

    public async Task<SiteData> GetSiteBundledDataByFqdnAsync(string fqdn)
    {
        return await _oeCore.FindmeAsync(fqdn, jitSchedule: false, true, default, async Task<SiteData> () =>
        {
            var site = await GetSiteByFqdnAsync(fqdn);

            // If no site is found, or the site's LegacyId is zero or less, the loader returns null
            // without calling any other service or CachemeAsync.
            if ((site?.LegacyId ?? 0) > 0)
            {
                // let us find currency information
                var enabledCurrencies = await _currencyService.GetCurrenciesAsync(new CurrencyQuery() { AccountId = site.AccountId, SiteId = site.LegacyId });
                var enabledCountries = await _countryService.GetCountriesAsync(new CountryQuery()
                {
                    AccountId = site.AccountId, 
                    SiteId = site.LegacyId
                });
                var enabledShippingMethods = await _shippingMethodService.GetShippingMethodsAsync(new ShippingMethodQuery()
                    {AccountId = site.AccountId, SiteId = site.LegacyId});
                
                var enabledPaymentSolutions =
                    await _paymentSolutionService.GetPaymentSolutionsAsync(new PaymentSolutionQuery()
                        {AccountId = site.AccountId, SiteId = site.LegacyId});
                var enabledLanguages = await _languageService.GetLanguagesAsync(new LanguageQuery()
                    {AccountId = site.AccountId, SiteId = site.LegacyId});
                
                // The navigation query carries only SiteId, and the LegacyId check above ensures
                // it is positive, which SiteNavigationService requires or it throws.
                var navItems = await _siteNavigationService.GetSiteNavigationItemsAsync(new OSiteNavigationItemQuery()
                {
                    SiteId = site.LegacyId
                });
                
                // Current country, currency and language are picked from the enabled lists by
                // matching LegacyId against the site's default ids, and each is null when its
                // default is not enabled. The theme is requested only when ActiveThemeId is
                // positive, because SiteThemeService throws otherwise; the merchant and sales
                // channel lookups run without such a check.
                var siteData = new SiteData()
                {
                    Site = site,
                    EnabledCurrencies = enabledCurrencies,
                    EnabledCountries = enabledCountries,
                    EnabledShippingMethods = enabledShippingMethods,
                    EnabledLanguages = enabledLanguages,
                    EnabledPaymentSolutions = enabledPaymentSolutions,
                    CurrentCountry = enabledCountries.FirstOrDefault(item => item.LegacyId == site.DefaultCountryId),
                    CurrentCurrency = enabledCurrencies.FirstOrDefault(item => item.LegacyId == site.DefaultCurrencyId),
                    CurrentLanguage = enabledLanguages.FirstOrDefault(item => item.LegacyId == site.DefaultLanguageId),
                    CurrentTheme = site.ActiveThemeId > 0 ? await _siteThemeService.GetSiteThemeAsync(site.ActiveThemeId) : null,
                    Merchant = await _merchantService.GetMerchantAccountAsync(site.AccountId),
                    SiteNavigations = navItems,
                    SalesChannel = await _salesChannelService.GetSalesChannelAsync(site.SalesChannelId),
                    SiteSettings = site.SiteSettings            
                };
                await _oeCore.CachemeAsync(fqdn, siteData);
                return siteData;
            }
            return null;
        });
    }
}
