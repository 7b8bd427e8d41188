/*
 * Enums and plain models for storefront websites. They cover banner link kinds, cart versus
 * wishlist, banner counters, and website products with their query.
 */
using TorroZo.Common.Biz.Products;

namespace TorroZo.Common.Websites;

public enum BannerLinkType
{
    None,
    Product,
    Category,
    Url
}

public enum CartType
{
    Cart,
    Wishlist
}

/// <summary>How often a banner was shown and clicked</summary>
public class BannerAnalytics
{
    public DbObjectId BannerId { get; set; }
    public long Impressions { get; set; }
    public long Clicks { get; set; }
    /// <summary>
    /// Stored as a plain value beside the raw counts; nothing in this type derives it from them.
    /// </summary>
    public double ClickThroughRate { get; set; }
}

/// <summary>A catalogue product as a website shows it</summary>
public class SiteProduct
{
    public DbObjectId Id { get; set; }
    public DbObjectId ProductId { get; set; }
    public DbObjectId? WebsiteId { get; set; }
    /// <summary>
    /// Nullable, so a SiteProduct can carry only the ids without the loaded product.
    /// </summary>
    public Product? Product { get; set; }
}

public class SiteProductCollection : List<SiteProduct>
{
}

public class SiteProductQuery
{
    /// <summary>
    /// Every filter is nullable, and CategoryIds takes several categories at once.
    /// </summary>
    public DbObjectId? OwnerMerchantId { get; set; }
    public DbObjectId? WebsiteId { get; set; }
    public DbObjectId[]? CategoryIds { get; set; }
}
