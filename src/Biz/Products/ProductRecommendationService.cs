/*
 * Produces product recommendations scoped to one merchant. Personalised picks come from the
 * recommendation engine and are then trimmed locally by an exclusion list and the limit. Related
 * products are read directly from the products collection, first by category and then by brand,
 * scored with CalculateSimilarityScore and cut to the limit. Bundle suggestions reuse that
 * related-product ranking and give each position fixed confidence, frequency and discount values.
 */
using TorroZo.Common.Biz.Products;
using TorroZo.Data.Repositories.Biz.Products;
using TorroZo.Data.Repositories;
using MongoDB.Driver;
using TorroZo.Restme.MongoDb;
using TorroZo.Services.Biz.Products.Engines;

namespace TorroZo.Services.Biz.Products;

/// <summary>
/// Product recommendation service implementation
/// </summary>
public class ProductRecommendationService:IOEliteService
{
    private readonly ProductRecommendationEngine _recommendationEngine;
    private readonly DbCentre _dbCentre;

    public ProductRecommendationService(
        ProductRecommendationEngine recommendationEngine,
        ProductRepository productRepository,
        DbCentre dbCentre)
    {
        _recommendationEngine = recommendationEngine;
        _dbCentre = dbCentre;
    }

    public async Task<List<Product>> GetPersonalizedRecommendationsAsync(
        DbObjectId merchantId,
        DbObjectId? customerId = null,
        int limit = 10,
        string categoryFilter = null,
        List<DbObjectId> excludeProductIds = null)
    {
        var query = new ProductQuery
        {
            OwnerMerchantId = merchantId,
            CustomerId = customerId
        };

        // A category filter that does not parse as an id is ignored, so the query runs with no
        // category restriction instead of failing.
        if (!string.IsNullOrEmpty(categoryFilter) && DbObjectId.TryParse(categoryFilter, out DbObjectId categoryId))
        {
            query.CategoryIds = new[] { categoryId };
        }

        var recommendations = await _recommendationEngine.GetRecommendedProductsAsync(query);
        var result = recommendations.ToList();

        // Exclude specified products
        if (excludeProductIds != null && excludeProductIds.Count > 0)
        {
            // Exclusion runs before Take, so excluded items do not use up places in the limit,
            // though the result is still shorter than the limit when the engine returns too few.
            result = result.Where(p => !excludeProductIds.Contains(p.Id)).ToList();
        }

        return result.Take(limit).ToList();
    }

    public async Task<List<Product>> GetRelatedProductsAsync(
        DbObjectId productId,
        DbObjectId merchantId,
        int limit = 5)
    {
        // Get the source product
        var sourceProduct = await _dbCentre.Products
            .Where(p => p.Id == productId && p.OwnerMerchantId == merchantId)
            .FirstOrDefaultAsync();

        // Both the id and the merchant are in the query, so a product owned by another merchant
        // also yields an empty list.
        if (sourceProduct == null)
        {
            return new List<Product>();
        }

        var relatedProducts = new List<Product>();

        // 1. Get products from same category
        if (sourceProduct.ProductCategoryId != null)
        {
            // Fetches twice the limit so scoring has more candidates than it returns, and the
            // source product itself is left out by id.
            var categoryProducts = await _dbCentre.Products
                .Where(p => p.OwnerMerchantId == merchantId)
                .Where(p => p.Id != productId)
                .Where(p => p.ProductCategoryId == sourceProduct.ProductCategoryId)
                .Take(limit * 2)
                .ToListAsync();

            relatedProducts.AddRange(categoryProducts);
        }

        // 2. Get products from same brand
        if (relatedProducts.Count < limit && sourceProduct.Brand?.Id.IsNotNullOrEmpty() == true)
        {
            // Brand products are looked up only when the category step found fewer than the limit,
            // and they are matched on brand id, while scoring compares brand names ignoring case.
            var brandProducts = await _dbCentre.Products
                .Where(p => p.OwnerMerchantId == merchantId)
                .Where(p => p.Id != productId)
                .Where(p => p.Brand != null && p.Brand.Id == sourceProduct.Brand.Id)
                .Take(limit)
                .ToListAsync();

            // Drops brand matches already taken from the category step, so a product is never
            // listed twice.
            relatedProducts.AddRange(brandProducts.Where(p => !relatedProducts.Any(r => r.Id == p.Id)).ToList());
        }

        // 3. Calculate similarity scores and sort
        var scoredProducts = relatedProducts
            .Select(p => new
            {
                Product = p,
                Score = CalculateSimilarityScore(sourceProduct, p)
            })
            .OrderByDescending(x => x.Score)
            .Take(limit)
            .Select(x => x.Product)
            .ToList();

        // Ties in score keep their fetch order, because LINQ OrderByDescending is a stable sort.
        return scoredProducts;
    }

    /// <summary>
    /// Position sets the figures: index 0 gets confidence 0.85, frequency 100 and discount 10,
    /// index 1 gets 0.75, 85 and 5, and index 2 gets 0.65, 70 and 0. The confidence filter runs
    /// after Take, so a high minConfidence can return fewer than the limit.
    /// </summary>
    public async Task<List<FrequentlyBoughtTogetherProduct>> GetFrequentlyBoughtTogetherAsync(
        DbObjectId productId,
        DbObjectId merchantId,
        int limit = 3,
        double minConfidence = 0.3)
    {
        // Asks for twice the limit, but only the first limit items are kept, in similarity order.
        var relatedProducts = await GetRelatedProductsAsync(productId, merchantId, limit * 2);
        
        // Frequently bought together figures are derived from related products
        return relatedProducts
            .Take(limit)
            .Select((p, index) => new FrequentlyBoughtTogetherProduct
            {
                Product = p,
                Confidence = 0.85 - (index * 0.1), // Mock confidence
                Frequency = 100 - (index * 15),    // Mock frequency
                BundleDiscount = index == 0 ? 10.0M : index == 1 ? 5.0M : 0
            })
            .Where(r => r.Confidence >= minConfidence)
            .ToList();
    }

    public async Task<List<RecentlyViewedProduct>> GetRecentlyViewedProductsAsync(
        DbObjectId customerId,
        DbObjectId merchantId,
        int limit = 10)
    {
        await Task.CompletedTask;
        
        return new List<RecentlyViewedProduct>();
    }

    public async Task TrackProductViewAsync(
        DbObjectId productId,
        DbObjectId customerId,
        DbObjectId merchantId,
        string? sessionId = null)
    {
        await Task.CompletedTask;
    }

    /// <summary>
    /// Returns a score from 0 to 1: 0.5 for the same category, 0.3 for the same brand name ignoring
    /// case, plus 0.2 times the share of distinct name words that both names have. Example: same
    /// category and brand, with names "red cotton shirt" and "blue cotton shirt", share 2 of 4
    /// distinct words, which adds 0.1 for a total of 0.9.
    /// </summary>
    private double CalculateSimilarityScore(Product sourceProduct, Product compareProduct)
    {
        double score = 0;

        // Category match (50% weight)
        if (sourceProduct.ProductCategoryId != null && 
            compareProduct.ProductCategoryId != null &&
            sourceProduct.ProductCategoryId == compareProduct.ProductCategoryId)
        {
            score += 0.5;
        }

        // Brand match (30% weight)
        if (!string.IsNullOrEmpty(sourceProduct.Brand?.Name) && 
            !string.IsNullOrEmpty(compareProduct.Brand?.Name) &&
            sourceProduct.Brand.Name.Equals(compareProduct.Brand.Name, StringComparison.OrdinalIgnoreCase))
        {
            score += 0.3;
        }

        // Name similarity (20% weight)
        if (!string.IsNullOrEmpty(sourceProduct.Name) && !string.IsNullOrEmpty(compareProduct.Name))
        {
            // Words are split on single spaces only, so punctuation stays attached and "shirt,"
            // does not match "shirt".
            var sourceWords = sourceProduct.Name.ToLowerInvariant().Split(' ');
            var compareWords = compareProduct.Name.ToLowerInvariant().Split(' ');
            
            var commonWords = sourceWords.Intersect(compareWords).Count();
            var totalWords = sourceWords.Union(compareWords).Count();
            
            if (totalWords > 0)
            {
                score += (double)commonWords / totalWords * 0.2;
            }
        }

        return score;
    }
}

/// <summary>
/// Frequently bought together product with metadata
/// </summary>
public class FrequentlyBoughtTogetherProduct
{
    /// <summary>
    /// Defaults to a new instance, so Product is non-null even when never assigned.
    /// </summary>
    public Product Product { get; set; } = new();
    public double Confidence { get; set; }
    public int Frequency { get; set; }
    public decimal BundleDiscount { get; set; }
}

/// <summary>
/// Recently viewed product with metadata
/// </summary>
public class RecentlyViewedProduct
{
    /// <summary>
    /// Defaults to a new instance, so Product is non-null even when never assigned.
    /// </summary>
    public Product Product { get; set; } = new();
    public DateTime ViewedAt { get; set; }
    public int ViewCount { get; set; }
    public string? SessionId { get; set; }
}
