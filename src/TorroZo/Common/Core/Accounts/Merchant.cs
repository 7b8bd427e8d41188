/*
 * Stores a merchant of the platform as a database document. It holds identity and contact details,
 * status, business type and tier, an embedded address, and defaults for language, currency,
 * timezone and formats. It also holds subscription details, website counts and the patterns used
 * to number the merchant's documents.
 */
using TorroZo.Common.Directory;
using TorroZo.Data;

namespace TorroZo.Common.Core.Accounts;

/// <summary>
/// A merchant of the platform
/// </summary>
[DbCollection("core_merchants")]
public class Merchant : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string? CompanyName { get; set; }
    public string? Email { get; set; }
    public string? Phone { get; set; }
    public string? Industry { get; set; }
    public EntityStatus Status { get; set; }
    public MerchantType? BusinessType { get; set; }
    /// <summary>
    /// Tier is non-nullable, so an unset merchant gets Free, the enum's first value. A merchant on
    /// the TorroZo tier makes MerchantTierConfig.GetTierConfig throw, because Configs has no entry
    /// for that tier.
    /// </summary>
    public MerchantTier Tier { get; set; }
    public Address? Address { get; set; }
    public Language? DefaultLanguage { get; set; }
    public Currency? DefaultCurrency { get; set; }
    public string? DefaultTimezone { get; set; }
    public string? DefaultDatetimeFormat { get; set; }
    public string? DefaultNumberFormat { get; set; }
    public string? SubscriptionPlan { get; set; }
    /// <summary>
    /// Here SubscriptionStatus is a plain string, not the SubscriptionStatus enum used for customer
    /// subscriptions.
    /// </summary>
    public string? SubscriptionStatus { get; set; }
    public DateTime? SubscriptionExpiryDate { get; set; }
    public List<string>? Features { get; set; }
    public int WebsiteLimit { get; set; }
    public int ActiveWebsites { get; set; }
    public DbObjectId? OwnerId { get; set; }
    public DbObjectId? TenantId { get; set; }
    public NumberGenerationPatterns? NumberGenerationPatterns { get; set; }
}
