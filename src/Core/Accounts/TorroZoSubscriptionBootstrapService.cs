using TorroZo.Common.Global;
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Core.Accounts;
using TorroZo.Data.Repositories;
using ProdType = TorroZo.Common.Biz.Products.ProductType;

namespace TorroZo.Services.Core.Accounts;

/// <summary>
/// Service to bootstrap TorroZo's own subscription tier as a merchant account
/// and create subscription products for billing automation.
/// Run this once during initial setup or when adding new subscription tiers.
/// </summary>
public class TorroZoSubscriptionBootstrapService(DbCentre dbCentre) : IOEliteService
{
    private const string TORROZO_MERCHANT_NAME = "TorroZo Platform";
    private const string GBP_CURRENCY_ID = "6390f1234567890123456789";

    /// <summary>
    /// Ensures the TorroZo Platform merchant exists with TorroZo tier.
    /// Creates subscription products for each paid TorroZo tier.
    /// Safe to run multiple times - will skip products that already exist.
    /// </summary>
    public async Task<InitializeSubscriptionSystemResult> InitializeSubscriptionSystemAsync()
    {
        var result = new InitializeSubscriptionSystemResult();

        // Step 1: Get or create TorroZo Platform merchant account
        var torrozoMerchant = await GetOrCreateTorroZoMerchantAsync();
        result.TorroZoMerchantId = torrozoMerchant.Id;

        // Step 2: Create subscription products for each TorroZo tier
        var tierConfigs = MerchantTierConfig.GetTorroZoTierConfigs();

        foreach (var tierConfig in tierConfigs)
        {
            // Skip Free tier (no product needed)
            if (tierConfig.Tier == MerchantTier.Free)
                continue;

            // Check if product already exists
            var existingProduct = await FindSubscriptionProductByTierAsync(tierConfig.Tier, torrozoMerchant.Id);

            if (existingProduct != null)
            {
                result.ExistingProducts.Add((tierConfig.Tier, existingProduct));
                continue;
            }

            // Create new subscription product
            var product = await CreateSubscriptionProductAsync(tierConfig, torrozoMerchant.Id);
            result.CreatedProducts.Add((tierConfig.Tier, product));
        }

        return result;
    }

    /// <summary>
    /// Gets the subscription product for a specific TorroZo tier.
    /// </summary>
    public async Task<Product> GetSubscriptionProductForTierAsync(MerchantTier tier)
    {
        var torrozoMerchant = await GetTorroZoMerchantAsync();
        if (torrozoMerchant == null)
            return null;

        return await FindSubscriptionProductByTierAsync(tier, torrozoMerchant.Id);
    }

    /// <summary>
    /// Gets all TorroZo subscription products (for subscription tier display).
    /// </summary>
    public async Task<List<Product>> GetAllSubscriptionProductsAsync()
    {
        var torrozoMerchant = await GetTorroZoMerchantAsync();
        if (torrozoMerchant == null)
            return new List<Product>();

        return await dbCentre.Products
            .Where(p => p.OwnerMerchantId == torrozoMerchant.Id && p.ProductType == ProdType.Subscription)
            .OrderBy(p => p.Name).ToListAsync();
    }

    #region Private Helper Methods

    private async Task<Merchant> GetOrCreateTorroZoMerchantAsync()
    {
        return await GetTorroZoMerchantAsync() ?? await dbCentre.GetQuery<Merchant>().InsertOneAsync(new Merchant
        {
            Id = OeCore.Presets.Platform.PlatformMerchantId, // the platform merchant sign-in knows platform staff by
            Name = TORROZO_MERCHANT_NAME,
            Tier = MerchantTier.TorroZo,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    private async Task<Merchant> GetTorroZoMerchantAsync()
    {
        var platformMerchantId = OeCore.Presets.Platform.PlatformMerchantId;
        return await dbCentre.GetQuery<Merchant>().Where(m => m.Id == platformMerchantId).FirstOrDefaultAsync();
    }

    private async Task<Product> FindSubscriptionProductByTierAsync(MerchantTier tier, DbObjectId merchantId)
    {
        var name = $"TorroZo {tier} Subscription";
        return await dbCentre.Products
            .Where(p => p.OwnerMerchantId == merchantId && p.ProductType == ProdType.Subscription && p.Name == name)
            .FirstOrDefaultAsync();
    }

    private async Task<Product> CreateSubscriptionProductAsync(MerchantTierConfig tierConfig, DbObjectId merchantId)
    {
        return await dbCentre.Products.InsertOneAsync(new Product
        {
            Id = DbObjectId.NewId(),
            Name = $"TorroZo {tierConfig.Tier} Subscription",
            ShortDescription = "TorroZo " + tierConfig.Name + " tier subscription",
            FullDescription = BuildTierDescription(tierConfig),
            ProductType = ProdType.Subscription,
            OwnerMerchantId = merchantId,
            CreatedOnUtc = DateTime.UtcNow,
            UpdatedOnUtc = DateTime.UtcNow
        });
    }

    private string BuildTierDescription(MerchantTierConfig config)
    {
        var features = new List<string>();

        if (config.MaxProducts.HasValue)
            features.Add($"Up to {config.MaxProducts.Value:N0} products");
        else
            features.Add("Unlimited products");

        if (config.MaxOrders.HasValue)
            features.Add($"Up to {config.MaxOrders.Value:N0} orders/month");
        else
            features.Add("Unlimited orders");

        if (config.MaxTeamMembers.HasValue)
            features.Add($"Up to {config.MaxTeamMembers.Value} team members");
        else
            features.Add("Unlimited team members");

        features.Add($"{config.PaymentGatewayCommissionPercent}% payment gateway commission");

        if (config.HasAdvancedAnalytics)
            features.Add("Advanced analytics");

        if (config.HasCustomDomain)
            features.Add("Custom domain");

        if (config.HasApiAccess)
            features.Add("API access");

        if (config.HasPrioritySupport)
            features.Add("Priority support");

        return $"TorroZo {config.Tier} tier: {string.Join(", ", features)}. " +
               $"£{config.MonthlyPriceExclVat:N2}/month + VAT.";
    }

    #endregion
}

#region Result Classes

public class InitializeSubscriptionSystemResult
{
    public DbObjectId TorroZoMerchantId { get; set; }
    public List<(MerchantTier Tier, Product Product)> CreatedProducts { get; set; } 
        = new List<(MerchantTier Tier, Product Product)>();
    public List<(MerchantTier Tier, Product Product)> ExistingProducts { get; set; } 
        = new List<(MerchantTier Tier, Product Product)>();
    
    public int TotalProductsCreated => CreatedProducts.Count;
    public int TotalProductsExisting => ExistingProducts.Count;
    public bool IsNewSetup => TotalProductsCreated > 0;
}

#endregion
