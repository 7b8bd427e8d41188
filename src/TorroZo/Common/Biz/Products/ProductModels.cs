/*
 * Declares the enums, query filters, result containers and performance records used with products
 * and prices. The query classes are plain filters whose nullable members may be left unset. The
 * collection classes are empty subclasses of List<T>, giving named list types for products,
 * prices, performances, category performances and tags.
 */
namespace TorroZo.Common.Biz.Products;

public enum ProductType
{
    Physical,
    Digital,
    Service,
    Subscription
}

public enum PriceType
{
    Fixed,
    Variable
}

public enum BarcodeFormat
{
    Ean13,
    UpcA,
    Code128
}

/// <summary>The purpose a price serves</summary>
public enum PricePurpose
{
    Selling,
    Trial,
    Cost
}

public class BrandData
{
    public string FullName { get; set; } = string.Empty;
    public string Website { get; set; } = string.Empty;
    /// <summary>
    /// This ManufacturerId is separate from Product.ManufacturerId, and nothing in these types
    /// links the two.
    /// </summary>
    public DbObjectId? ManufacturerId { get; set; }
}

/// <summary>A page of results, pages counted from 1</summary>
public class PagedResult<T>
{
    public List<T> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
    /// <summary>
    /// TotalPages is stored, not derived, so whoever fills the result sets it. With TotalCount 45
    /// and PageSize 20 it should be 3, the ceiling of 45 / 20.
    /// </summary>
    public int TotalPages { get; set; }
}

public class ProductCollection : List<Product>
{
}

/// <summary>Products of a merchant by ids, categories and statuses, sorted ("SalesCount desc") and limited</summary>
public class ProductQuery
{
    public DbObjectId? OwnerMerchantId { get; set; }
    public DbObjectId[]? ProductIds { get; set; }
    public DbObjectId[]? CategoryIds { get; set; }
    public EntityStatus[]? Statuses { get; set; }
    public DbObjectId? CustomerId { get; set; }
    public string? Sort { get; set; }
    /// <summary>
    /// Only a count limit: unlike SalesOrderQuery, this query carries no page index.
    /// </summary>
    public int PageSize { get; set; }
}

public class PriceCollection : List<Price>
{
}

public class PriceQuery
{
    public DbObjectId? ProductId { get; set; }
    public DbObjectId? ProductVariantId { get; set; }
}

public class ProductPerformanceOverview
{
    public int SalesCount { get; set; }
    public int WebViewCount { get; set; }
    public int EnquiryCount { get; set; }
    public int TotalReviews { get; set; }
    public double AverageStars { get; set; }
    /// <summary>
    /// These dates are non-nullable, so a product that was never sold or viewed shows
    /// DateTime.MinValue unless a value is assigned.
    /// </summary>
    public DateTime LastSaleOnUtc { get; set; }
    public DateTime LastWebViewOnUtc { get; set; }
}

public class ProductPerformanceCollection : List<ProductPerformance>
{
}

/// <summary>The performance of a product category, summed over its products</summary>
public class ProductCategoryPerformance
{
    public ProductCategory Category { get; set; } = new();
    public int SalesCount { get; set; }
    public int WebViewCount { get; set; }
}

public class ProductCategoryPerformanceCollection : List<ProductCategoryPerformance>
{
}

public class ProductTagCollection : List<ProductTag>
{
}

public class ProductTagQuery
{
    /// <summary>
    /// ProductId is non-nullable, so a tag query always names exactly one product.
    /// </summary>
    public DbObjectId ProductId { get; set; }
}
