namespace TorroZo.Common.Core.Accounts;

public enum MerchantType
{
    B2C,
    B2B
}

public enum SocialProvider
{
    Google,
    Microsoft,
    Apple
}

public class MerchantCollection : List<Merchant>
{
}

/// <summary>Merchants by status and name, a page at a time</summary>
public class MerchantQuery
{
    public EntityStatus? Status { get; set; }
    public string? Name { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
}

/// <summary>The subscription tier of a merchant; TorroZo is the platform's own merchant</summary>
public enum MerchantTier
{
    Free,
    Starter,
    Professional,
    Enterprise,
    TorroZo
}

/// <summary>What a tier allows and costs (monthly, GBP, excluding VAT); no limit where a maximum is null</summary>
public class MerchantTierConfig
{
    public MerchantTier Tier { get; init; }
    public string Name { get; init; } = string.Empty;
    public decimal MonthlyPriceExclVat { get; init; }
    public int? MaxProducts { get; init; }
    public int? MaxOrders { get; init; }
    public int? MaxTeamMembers { get; init; }
    public decimal PaymentGatewayCommissionPercent { get; init; }
    public bool HasAdvancedAnalytics { get; init; }
    public bool HasCustomDomain { get; init; }
    public bool HasApiAccess { get; init; }
    public bool HasPrioritySupport { get; init; }

    private static readonly MerchantTierConfig[] Configs =
    [
        new() { Tier = MerchantTier.Free, Name = "Free", MaxProducts = 50, MaxOrders = 100, MaxTeamMembers = 1, PaymentGatewayCommissionPercent = 2.9m },
        new() { Tier = MerchantTier.Starter, Name = "Starter", MonthlyPriceExclVat = 29m, MaxProducts = 1000, MaxOrders = 2000, MaxTeamMembers = 3, PaymentGatewayCommissionPercent = 2.0m, HasCustomDomain = true },
        new() { Tier = MerchantTier.Professional, Name = "Professional", MonthlyPriceExclVat = 79m, MaxProducts = 10000, MaxTeamMembers = 10, PaymentGatewayCommissionPercent = 1.5m, HasAdvancedAnalytics = true, HasCustomDomain = true, HasApiAccess = true },
        new() { Tier = MerchantTier.Enterprise, Name = "Enterprise", MonthlyPriceExclVat = 199m, PaymentGatewayCommissionPercent = 1.0m, HasAdvancedAnalytics = true, HasCustomDomain = true, HasApiAccess = true, HasPrioritySupport = true }
    ];

    /// <summary>The tiers merchants subscribe to (the platform's own tier is not one)</summary>
    public static IEnumerable<MerchantTierConfig> GetTorroZoTierConfigs() => Configs;

    public static MerchantTierConfig GetTierConfig(MerchantTier tier) =>
        Configs.FirstOrDefault(c => c.Tier == tier) ?? throw new ArgumentOutOfRangeException(nameof(tier), tier, "No configuration for this tier");
}
