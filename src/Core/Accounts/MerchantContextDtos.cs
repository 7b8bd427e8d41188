/*
 * Data carriers shaped for the front end: a merchant's settings, a merchant with its address and
 * subscription summary, and currency and language entries. They hold no logic. Non-nullable
 * strings default to empty rather than null, while the nullable subscription fields, Address2 and
 * Features start as null.
 */
namespace TorroZo.Services.Core.Accounts;

/// <summary>A merchant's settings as the front end shows them</summary>
public class MerchantSettings
{
    public string DefaultLanguage { get; set; } = string.Empty;
    public string DefaultCurrency { get; set; } = string.Empty;
    public string DefaultTimeZone { get; set; } = string.Empty;
    public string DefaultDatetimeFormat { get; set; } = string.Empty;
    public string DefaultNumberFormat { get; set; } = string.Empty;
    public string DateFormat { get; set; } = string.Empty;
    public string TimeFormat { get; set; } = string.Empty;
    public string WeekStartDay { get; set; } = string.Empty;
    public string FiscalYearStart { get; set; } = string.Empty;
    public decimal DefaultTaxRate { get; set; }
    public bool EmailNotifications { get; set; }
    public bool SmsNotifications { get; set; }
    public bool SystemAlerts { get; set; }
    public bool TwoFactorAuth { get; set; }
    /// <summary>
    /// Starts as an empty array, not null, so an unset list reads as no entries.
    /// </summary>
    public string[] IpWhitelist { get; set; } = Array.Empty<string>();
    public int SessionTimeout { get; set; }
}

/// <summary>A merchant as the front end shows it</summary>
public class MerchantDto
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string CompanyName { get; set; } = string.Empty;
    public string Email { get; set; } = string.Empty;
    public string Phone { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public string DefaultLanguage { get; set; } = string.Empty;
    public string DefaultCurrency { get; set; } = string.Empty;
    public string DefaultTimeZone { get; set; } = string.Empty;
    public string DefaultDatetimeFormat { get; set; } = string.Empty;
    public string DefaultNumberFormat { get; set; } = string.Empty;
    public string BusinessType { get; set; } = string.Empty;
    public string Industry { get; set; } = string.Empty;
    /// <summary>
    /// Starts as a new empty AddressDto, so Address is non-null unless a caller sets it to null.
    /// </summary>
    public AddressDto Address { get; set; } = new();
    /// <summary>
    /// Subscription fields stay null until filled in; the expiry date travels as a string, not a
    /// DateTime.
    /// </summary>
    public string? SubscriptionPlan { get; set; }
    public string? SubscriptionStatus { get; set; }
    public string? SubscriptionExpiryDate { get; set; }
    /// <summary>
    /// Null is the default, so null and an empty list are distinct states here.
    /// </summary>
    public List<string>? Features { get; set; }
    /// <summary>
    /// Plain counts; nothing here checks that ActiveWebsites stays within WebsiteLimit.
    /// </summary>
    public int WebsiteLimit { get; set; }
    public int ActiveWebsites { get; set; }
    /// <summary>
    /// Dates are strings in MerchantDto, unlike CurrencyDto.UpdatedDate, which is a nullable
    /// DateTime.
    /// </summary>
    public string CreatedDate { get; set; } = string.Empty;
    public string UpdatedDate { get; set; } = string.Empty;
    public string OwnerId { get; set; } = string.Empty;
    public string TenantId { get; set; } = string.Empty;
}

/// <summary>
/// Postal address; only Address2 is nullable, the other parts default to empty strings.
/// </summary>
public class AddressDto
{
    public string Address1 { get; set; } = string.Empty;
    public string? Address2 { get; set; }
    public string City { get; set; } = string.Empty;
    public string State { get; set; } = string.Empty;
    public string Country { get; set; } = string.Empty;
    public string ZipCode { get; set; } = string.Empty;
}

/// <summary>
/// Currency entry with the parts needed to write an amount: symbol and its position, decimal places
/// and both separators.
/// </summary>
public class CurrencyDto
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Symbol { get; set; } = string.Empty;
    public string SymbolPosition { get; set; } = string.Empty;
    public int DecimalPlaces { get; set; }
    public string DecimalSeparator { get; set; } = string.Empty;
    public string ThousandSeparator { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; }
    public decimal RateToOeSterling { get; set; }
    public DateTime? UpdatedDate { get; set; }
}

/// <summary>
/// Language entry with its code, name and native name; IsDefault and IsActive are independent
/// flags.
/// </summary>
public class LanguageDto
{
    public string Code { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string NativeName { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsActive { get; set; }
}
