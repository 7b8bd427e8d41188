using TorroZo.Common.Accounts;
using TorroZo.Common.Directory;
using TorroZo.Common.Payments;
using TorroZo.Common.Sales;
using TorroZo.Common.Shipping;

namespace TorroZo.Common.Sites;

public class SiteRouteCollection : List<SiteRoute>
{
}

/// <summary>The routes of a site: of one product, or the one at a path</summary>
public class SiteRouteQuery
{
    public long SiteId { get; set; }
    public long? ProductId { get; set; }
    public string? UrlExpression { get; set; }
}

public class OSiteNavigationItemCollection : List<OSiteNavigationItem>
{
}

/// <summary>The navigation items of a site, or those a product is filed under</summary>
public class OSiteNavigationItemQuery
{
    public long SiteId { get; set; }
    public long ProductId { get; set; }
}

/// <summary>A storefront with everything its pages need</summary>
public class SiteData
{
    public Site? Site { get; set; }
    public CurrencyCollection? EnabledCurrencies { get; set; }
    public CountryCollection? EnabledCountries { get; set; }
    public ShippingMethodCollection? EnabledShippingMethods { get; set; }
    public PaymentSolutionCollection? EnabledPaymentSolutions { get; set; }
    public LanguageCollection? EnabledLanguages { get; set; }
    public Country? CurrentCountry { get; set; }
    public Currency? CurrentCurrency { get; set; }
    public Language? CurrentLanguage { get; set; }
    public SiteTheme? CurrentTheme { get; set; }
    public MerchantAccount? Merchant { get; set; }
    public OSiteNavigationItemCollection? SiteNavigations { get; set; }
    public SalesChannel? SalesChannel { get; set; }
    public Dictionary<string, string>? SiteSettings { get; set; }
}
