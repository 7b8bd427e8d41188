/*
 * Declares product query types, named list wrappers over product entities, and composite read
 * models. ProductQuery carries the filters, sort and paging used for product reads, and
 * SiteProductQuery adds the site, language and viewing user. SiteProduct bundles a product with
 * its attribute values, categories, media, prices, routes, stock, tags, variants and performance,
 * each of which may be null. The purchase classes hold order lines and per-product totals of a
 * customer's buying.
 */
using TorroZo.Common.Inventory;
using TorroZo.Common.Sites;
using TorroZo.Common.Storage;
using TorroZo.Common.Tags;

namespace TorroZo.Common.Products;

/// <summary>The purpose a price serves; 0 is the selling price a product page shows</summary>
public enum PricePurpose
{
    /// <summary>
    /// Selling must stay first: as the zero value it is what an unset PricePurpose defaults to.
    /// </summary>
    Selling,
    Cost,
    Recommended
}

/// <summary>
/// These list subclasses add no members; they only give each list its own named type.
/// </summary>
public class ProductCollection : List<Product>
{
}

public class ProductVariantCollection : List<ProductVariant>
{
}

public class ProductAttributeValueCollection : List<ProductAttributeValue>
{
}

public class TierPriceCollection : List<TierPrice>
{
}

public class ProductPerformanceCollection : List<ProductPerformance>
{
}

public class ProductCategoryPerformanceCollection : List<ProductCategoryPerformance>
{
}

public class SiteProductCollection : List<SiteProduct>
{
}

/// <summary>Products by ids, categories and statuses, sorted ("Name asc, SalesCount desc") and limited</summary>
public class ProductQuery
{
    public long[]? ProductIds { get; set; }
    public long[]? CategoryIds { get; set; }
    public EntityStatus[]? Statuses { get; set; }
    /// <summary>
    /// CustomerId is nullable while AccountId is a plain long, so an unset account reads as 0
    /// rather than null.
    /// </summary>
    public long? CustomerId { get; set; }
    public long AccountId { get; set; }
    public string? Sort { get; set; }
    public int PageIndex { get; set; }
    public int PageSize { get; set; }
}

/// <summary>Products as a site shows them</summary>
public class SiteProductQuery : ProductQuery
{
    public long SiteId { get; set; }
    public long? LanguageId { get; set; }
    public long? ViewedByUserId { get; set; }
}

public class ProductVariantQuery
{
    public long AccountId { get; set; }
    public long ProductId { get; set; }
}

public class ProductAttributeValueQuery
{
    public long ProductId { get; set; }
}

public class TierPriceQuery
{
    public long? ProductId { get; set; }
    public long? ProductVariantId { get; set; }
    public PricePurpose[]? PricePurposes { get; set; }
}

/// <summary>The performance of a product category, summed over its products</summary>
public class ProductCategoryPerformance
{
    public long CategoryId { get; set; }
    public int SalesCount { get; set; }
    public int WebViewCount { get; set; }
}

/// <summary>A product with everything its page shows on a site</summary>
public class SiteProduct
{
    /// <summary>
    /// Every part is nullable, so code reading a SiteProduct has to check each one before use.
    /// </summary>
    public Product? Product { get; set; }
    public ProductAttributeValueCollection? AttributeValues { get; set; }
    public OSiteNavigationItemCollection? Categories { get; set; }
    public ProductMediaCollection? Media { get; set; }
    public TierPriceCollection? Prices { get; set; }
    public SiteRouteCollection? Routes { get; set; }
    public ProductStockCollection? StockLevels { get; set; }
    public ProductTagCollection? Tags { get; set; }
    public ProductVariantCollection? Variants { get; set; }
    public ProductPerformance? Performance { get; set; }
}

public class CustomerOrderItem
{
    public long ProductId { get; set; }
    /// <summary>
    /// Quantity is a decimal while CustomerPurchaseData.TotalQuantity is an int, so adding lines
    /// into that total needs a conversion.
    /// </summary>
    public decimal Quantity { get; set; }
    public decimal UnitPriceExclTax { get; set; }
}

/// <summary>One row per product a customer bought</summary>
public class CustomerPurchaseData
{
    public long ProductId { get; set; }
    public long ProductCategoryId { get; set; }
    public string? BrandName { get; set; }
    public int OrderCount { get; set; }
    public int TotalQuantity { get; set; }
    public decimal TotalSpent { get; set; }
    public DateTime LastPurchaseDate { get; set; }
}

public class CustomerPurchaseHistoryData
{
    public List<CustomerPurchaseData> PurchaseData { get; set; } = new();
}
