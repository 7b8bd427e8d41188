/*
 * Ranks products for a product query. When the query carries a customer id, it loads active
 * candidate products and then, concurrently, a purchase history, performance records and
 * tag/category/brand relationships. Each candidate gets a weighted blend of collaborative,
 * content, performance and trending scores, and the top 20 scoring above 0.1 are kept. With no
 * customer id, or no candidate scoring above 0.1, it returns a general mix of best-selling,
 * trending, popular-category and high-rated products instead. Most steps go through an OeCore
 * cache lookup whose key is a prefix plus the MD5 of the serialized query, so any change to a
 * query property gives a separate entry.
 */
using TorroZo.Common.Biz.Products;
using TorroZo.Common.Directory;
using TorroZo.Common.Global;
using TorroZo.Data.Repositories.Biz.Products;
using TorroZo.Services.Storage;

namespace TorroZo.Services.Biz.Products.Engines;

/// <summary>
/// Keeps no per-request state in fields; each call works only on the query passed in and on the
/// injected services.
/// </summary>
public class ProductRecommendationEngine : IOEliteService
{
    /// <summary>
    /// Cache used by the lookups below; FindmeAsync is called with a key and a factory delegate,
    /// and several factories also store their result explicitly with CachemeAsync under that same
    /// key.
    /// </summary>
    private readonly OeCore _oeCore;

    private readonly ProductRepository _productRepository;

    private readonly ProductPerformanceService _productPerformanceService;

    private readonly TagService _tagService;
    private readonly StorageService _storageService;

    public ProductRecommendationEngine(OeCore oeCore, ProductRepository productRepository, ProductPerformanceService productPerformanceService, TagService tagService, StorageService storageService)
    {
        _oeCore = oeCore;
        _productRepository = productRepository;
        _productPerformanceService = productPerformanceService;
        _tagService = tagService;
        _storageService = storageService;
    }

    /// <summary>
    /// Returns the personalised list for a customer, or the general list when CustomerId is empty.
    /// The key hashes the whole query, so different customers or page sizes get separate cache
    /// entries.
    /// </summary>
    public async Task<ProductCollection> GetRecommendedProductsAsync(ProductQuery query)
    {
        // If no customer context, return popular products
        if (query.CustomerId.IsNullOrEmpty())
            return await GetGeneralRecommendationsAsync(query);

        var cacheKey = $"product_recommendation_{ObjectUtils.JsonSerialize(query, true).Md5Encrypt()}";
        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            // Get optimized data for recommendations
            var optimizedData = await GetOptimizedRecommendationDataAsync(query);

            // Get batch recommendations
            var scoredProducts = await CalculateRecommendationScoresBatchAsync(
                optimizedData.CandidateProducts,
                optimizedData.CustomerHistory,
                optimizedData.ProductPerformances,
                optimizedData.ProductRelationships
            );

            // Sort by score (descending) and take top recommendations
            var recommendedProducts = scoredProducts
                .OrderByDescending(x => x.Score)
                .Take(20) // Get more for filtering
                .Select(x => x.Product)
                .ToList();

            // A list shorter than 20 is returned as is. Only an empty list falls back to the
            // general mix, and that fallback is what this factory returns. The list is empty when
            // there are no candidates or none scores above 0.1.
            if (recommendedProducts.Count > 0)
            {
                var productCollection = new ProductCollection();
                productCollection.AddRange(recommendedProducts);
                return productCollection;
            }
            else
            {
                return await GetGeneralRecommendationsAsync(query);
            }
        });
    }

    /// <summary>
    /// Builds a non-personalised list from four sources, splitting PageSize into 40% best-selling,
    /// 30% trending and the rest popular-category, then topping up with high-rated products. It
    /// changes the caller's query: PageSize and Statuses are set before the cache key is computed,
    /// so the key reflects those values.
    /// </summary>
    private async Task<ProductCollection> GetGeneralRecommendationsAsync(ProductQuery productQuery)
    {
        // A PageSize of zero, negative or up to 10 becomes 10, so the mix always aims for at least
        // 10 products.
        if (productQuery.PageSize <= 10)
            productQuery.PageSize = 10;
        productQuery.Statuses = new[] { EntityStatus.Active };
        var cacheKey = $"general_recommendation_{ObjectUtils.JsonSerialize(productQuery, true).Md5Encrypt()}";
        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            var recommendations = new ProductCollection();

            // Get best-selling products (40% of recommendations)
            var remainingCount = 0;
            // The JSON round trip gives an independent copy, so the helper's writes to ProductIds
            // and Sort do not touch productQuery or the other sub-queries.
            var bestSellingProductsQuery = ObjectUtils.JsonSerialize(productQuery, true).JsonDeserialize<ProductQuery>(true);
            // Example: PageSize 10 gives Round(4.0) = 4 best-selling slots; PageSize 20 gives 8.
            bestSellingProductsQuery.PageSize = (int)Math.Round(productQuery.PageSize * 0.4, 0);
            var bestSellingProducts = await GetBestSellingProductsAsync(bestSellingProductsQuery);
            // Shortfall carried into the trending request: if only 3 of 4 come back,
            // remainingCount is 1. It goes negative if more come back than were asked for.
            remainingCount = bestSellingProductsQuery.PageSize - bestSellingProducts.Count;
            foreach (var product in bestSellingProducts.Where(product => recommendations.All(c => c.Id != product.Id)))
                recommendations.Add(product);

            // Get trending products (30% of recommendations)
            var trendingProductsQuery = ObjectUtils.JsonSerialize(productQuery, true).JsonDeserialize<ProductQuery>(true);
            // Example: PageSize 10 with a shortfall of 1 gives Round(3.0) + 1 = 4 trending slots.
            trendingProductsQuery.PageSize = (int)Math.Round(productQuery.PageSize * 0.3, 0) + remainingCount;
            var trendingProducts = await GetTrendingProductsAsync(trendingProductsQuery);
            // This overwrites the best-selling shortfall, so only the trending shortfall reaches
            // the popular-category share.
            remainingCount = trendingProductsQuery.PageSize - trendingProducts.Count;
            // Add trending products that aren't already in recommendations
            foreach (var product in trendingProducts.Where(product => recommendations.All(c => c.Id != product.Id)))
                recommendations.Add(product);

            // Get popular category products (remaining share of recommendations)
            var popularProductsQuery = ObjectUtils.JsonSerialize(productQuery, true).JsonDeserialize<ProductQuery>(true);
            // The remainder after the two nominal shares, plus the trending shortfall. Example:
            // PageSize 10 with all 4 trending returned gives 10 - 4 - 3 + 0 = 3.
            popularProductsQuery.PageSize = productQuery.PageSize -
                                            bestSellingProductsQuery.PageSize -
                                            (int)Math.Round(productQuery.PageSize * 0.3, 0) +
                                            remainingCount;
            var popularCategoryProducts = await GetPopularCategoryProductsAsync(popularProductsQuery);
            foreach (var product in popularCategoryProducts.Where(product =>
                         recommendations.All(c => c.Id != product.Id)))
                recommendations.Add(product);

            // Get high-rated products
            var highRatedProducts = ObjectUtils.JsonSerialize(productQuery, true).JsonDeserialize<ProductQuery>(true);
            // High-rated products are requested at the full page size but only top up the list.
            // Take adds at most PageSize minus what is already collected, and adds nothing once
            // that difference is zero or negative.
            var highRatedProductsList = await GetHighRatedProductsAsync(highRatedProducts);
            foreach (var product in highRatedProductsList.Where(product =>
                         recommendations.All(c => c.Id != product.Id)).Take(productQuery.PageSize - recommendations.Count))
                recommendations.Add(product);

            // If no performance data available, fall back to category or newly added products
            if (recommendations.Count == 0)
            {
                // Sort is cleared before the plain listing of active products is fetched. This
                // listing replaces an empty mix and skips the de-duplication above.
                productQuery.Sort = null;
                return await _productRepository.GetProductsAsync(productQuery);
            }

            return recommendations;
        });
    }

    /// <summary>
    /// Asks the performance service for records ordered by sales, writes their product ids into
    /// query.ProductIds and loads those products. In the general path the query is a copy, so the
    /// caller's query keeps its own ids.
    /// </summary>
    private async Task<ProductCollection> GetBestSellingProductsAsync(ProductQuery query)
    {
        var cacheKey = $"best_selling_{ObjectUtils.JsonSerialize(query, true).Md5Encrypt()}";
        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            // Get top-selling products from performance service
            var performanceQuery = ObjectUtils.JsonSerialize(query, true).JsonDeserialize<ProductQuery>(true);
            // Sales count ranks first; web views break ties.
            performanceQuery.Sort = "SalesCount desc, WebViewCount desc";
            var productPerformances = await _productPerformanceService.GetProductPerformancesAsync(performanceQuery);
            // The ids are set after the cache key was computed, so the key describes the query
            // without them.
            query.ProductIds = productPerformances.Select(c => c.ProductId).ToArray();
            var products = await _productRepository.GetProductsAsync(query);
            // Stored explicitly under the same key the lookup used.
            await _oeCore.CachemeAsync(cacheKey, products);
            return products;
        });
    }

    /// <summary>
    /// Same steps as the best-seller lookup, but the performance records are ordered by most recent
    /// view and sale before the counts, so recently active products come first.
    /// </summary>
    private async Task<ProductCollection> GetTrendingProductsAsync(ProductQuery query)
    {
        var cacheKey = $"trending_{ObjectUtils.JsonSerialize(query, true).Md5Encrypt()}";
        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            // Get trending products based on recent activity
            var performanceQuery = ObjectUtils.JsonSerialize(query, true).JsonDeserialize<ProductQuery>(true);
            performanceQuery.Sort = "LastWebViewOnUtc desc, LastSaleOnUtc desc, WebViewCount desc, SalesCount desc";
            var productPerformances = await _productPerformanceService.GetProductPerformancesAsync(performanceQuery);
            query.ProductIds = productPerformances.Select(c => c.ProductId).ToArray();
            var products = await _productRepository.GetProductsAsync(query);
            await _oeCore.CachemeAsync(cacheKey, products);
            return products;
        });
    }

    /// <summary>
    /// Finds the categories with the most views and sales, then the performance records of products
    /// in those categories, then loads those products. An empty category list or an empty id list
    /// returns an empty collection without the explicit CachemeAsync call.
    /// </summary>
    private async Task<ProductCollection> GetPopularCategoryProductsAsync(ProductQuery query)
    {
        var cacheKey = $"popular_category_{ObjectUtils.JsonSerialize(query, true).Md5Encrypt()}";
        var result = new ProductCollection();
        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            // Get popular categories from performance service
            var categoryQuery = ObjectUtils.JsonSerialize(query, true).JsonDeserialize<ProductQuery>(true);
            categoryQuery.Sort = "WebViewCount desc, SalesCount desc";
            var popularCategories = await _productPerformanceService.GetProductCategoryPerformanceAsync(categoryQuery);

            if (popularCategories.Count == 0)
                return new ProductCollection();

            // The category filter narrows the next performance lookup; query's own Sort is left as
            // supplied for that call.
            query.CategoryIds = popularCategories.Select(c => c.Category.Id).ToArray();

            // Get most popular products from these categories among those provided
            var popularProductsFromCategory = await GetProductPerformancesAsync(query);
            query.ProductIds = popularProductsFromCategory.Select(c => c.ProductId).ToArray();
            if (query.ProductIds.Length == 0)
                return result;

            // Sort is cleared only for the final product load.
            query.Sort = null;
            result = await _productRepository.GetProductsAsync(query);
            await _oeCore.CachemeAsync(cacheKey, result);
            return result;
        });
    }

    /// <summary>
    /// Same steps as the best-seller lookup, ordered by average stars with total reviews breaking
    /// ties.
    /// </summary>
    private async Task<ProductCollection> GetHighRatedProductsAsync(ProductQuery query)
    {
        var cacheKey = $"high_rated_{ObjectUtils.JsonSerialize(query, true).Md5Encrypt()}";
        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            // Get high-rated products from performance service
            var ratingQuery = ObjectUtils.JsonSerialize(query, true).JsonDeserialize<ProductQuery>(true);
            ratingQuery.Sort = "AverageStars desc, TotalReviews desc";
            var productPerformances = await _productPerformanceService.GetProductPerformancesAsync(ratingQuery);
            query.ProductIds = productPerformances.Select(c => c.ProductId).ToArray();
            var products = await _productRepository.GetProductsAsync(query);
            await _oeCore.CachemeAsync(cacheKey, products);
            return products;
        });
    }

    /// <summary>
    /// Candidates are fetched and awaited first; only then do the history, performance and
    /// relationship loads start, running concurrently on the same query object. CustomerId.Value is
    /// read without a check, which relies on the caller returning early for an empty id.
    /// </summary>
    private async Task<OptimizedRecommendationData> GetOptimizedRecommendationDataAsync(ProductQuery query)
    {
        // Single query to get base products
        var candidateProducts = await GetCandidateProductsAsync(query);

        // Batch load all related data in parallel
        var customerHistoryTask = GetOptimizedCustomerHistoryAsync(query.CustomerId.Value);
        var productPerformancesTask = GetProductPerformancesAsync(query);
        var productRelationshipsTask = GetProductRelationshipsAsync(query);

        // If any of the three loads fails, WhenAll throws and no data object is built; otherwise
        // the awaits below read finished tasks.
        await Task.WhenAll(customerHistoryTask, productPerformancesTask, productRelationshipsTask);

        return new OptimizedRecommendationData
        {
            CandidateProducts = candidateProducts,
            CustomerHistory = await customerHistoryTask,
            ProductPerformances = await productPerformancesTask,
            ProductRelationships = await productRelationshipsTask
        };
    }

    /// <summary>
    /// Keyed by the customer id alone, so this history is shared by every query for the same
    /// customer.
    /// </summary>
    private async Task<CustomerPurchaseHistory> GetOptimizedCustomerHistoryAsync(DbObjectId customerId)
    {
        var cacheKey = $"cust_hist_{customerId}";
        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            var history = await GetCustomerPurchaseHistoryOptimizedAsync(customerId);
            await _oeCore.CachemeAsync(cacheKey, history);
            return history;
        });
    }


    /// <summary>
    /// Loads the query's products with Sort cleared and keeps only Active ones. The cleared Sort is
    /// written to the caller's query after the cache key was computed.
    /// </summary>
    private async Task<List<Product>> GetCandidateProductsAsync(ProductQuery query)
    {
        var cacheKey = $"candidates_{ObjectUtils.JsonSerialize(query, true).Md5Encrypt()}";
        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            // Get products with all needed data in single query
            query.Sort = null;
            return (await _productRepository.GetProductsAsync(query))
                .Where(p => p.Status == EntityStatus.Active)
                .ToList();
        });
    }

    /// <summary>
    /// Scores products 50 at a time: each batch is scored concurrently, and the next batch starts
    /// only after the whole batch finishes. Example: 120 products run as batches of 50, 50 and 20.
    /// Output keeps input order and drops scores of 0.1 or less.
    /// </summary>
    private async Task<List<(Product Product, double Score)>> CalculateRecommendationScoresBatchAsync(
        List<Product> products, CustomerPurchaseHistory? customerHistory,
        ProductPerformanceCollection? productPerformances, ProductRelationships? productRelationships)
    {
        const int batchSize = 50; // Process in batches
        var scoredProducts = new List<(Product Product, double Score)>();

        for (var i = 0; i < products.Count; i += batchSize)
        {
            var batch = products.Skip(i).Take(batchSize);
            var batchTasks = batch.Select(async product =>
            {
                var score = await CalculateRecommendationScore(product, customerHistory, productPerformances,
                    productRelationships);
                // Scores at or below 0.1 become 0.0 so the filter after WhenAll removes them.
                return score > 0.1 ? (Product: product, Score: score) : (Product: product, Score: 0.0);
            });

            var batchResults = await Task.WhenAll(batchTasks);
            scoredProducts.AddRange(batchResults.Where(x => x.Score > 0.1));
        }

        return scoredProducts;
    }


    private async Task<CustomerPurchaseHistory> GetCustomerPurchaseHistoryAsync(
        DbObjectId customerId)
    {
        return new CustomerPurchaseHistory
        {
            CustomerId = customerId,
            TotalOrders = 0,
            TotalSpent = 0,
            PurchasedProducts = new Dictionary<DbObjectId, ProductPurchaseInfo>(),
            PreferredCategories = new Dictionary<DbObjectId, int>(),
            PreferredBrands = new Dictionary<string, int>(),
            PreferredTags = new Dictionary<DbObjectId, int>()
        };
    }

    private async Task<CustomerPurchaseHistory> GetCustomerPurchaseHistoryOptimizedAsync(
        DbObjectId customerId)
    {
        return new CustomerPurchaseHistory
        {
            CustomerId = customerId,
            TotalOrders = 0,
            TotalSpent = 0,
            PurchasedProducts = new Dictionary<DbObjectId, ProductPurchaseInfo>(),
            PreferredCategories = new Dictionary<DbObjectId, int>(),
            PreferredBrands = new Dictionary<string, int>(),
            PreferredTags = new Dictionary<DbObjectId, int>()
        };
    }

    /// <summary>
    /// Passes the query straight to the performance service and stores the result under the hashed
    /// key. The result may be null; the score functions use null-conditional access for that.
    /// </summary>
    private async Task<ProductPerformanceCollection?> GetProductPerformancesAsync(ProductQuery productQuery)
    {
        var cacheKey = $"product_performances_{ObjectUtils.JsonSerialize(productQuery, true).Md5Encrypt()}";
        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            var result = await _productPerformanceService.GetProductPerformancesAsync(productQuery);
            await _oeCore.CachemeAsync(cacheKey, result);
            return result;
        });
    }

    /// <summary>
    /// Builds lookup tables for the query's products: a category id, brand label and tag ids per
    /// product, plus the other products sharing at least one tag with each one. Tags are fetched
    /// one product at a time, one tag-service call per product.
    /// </summary>
    private async Task<ProductRelationships> GetProductRelationshipsAsync(
        ProductQuery query)
    {
        var cacheKey = $"product_relationships_{ObjectUtils.JsonSerialize(query, true).Md5Encrypt()}";
        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            var relationships = new ProductRelationships
            {
                ProductTags = new(),
                ProductCategories = new(),
                ProductBrands = new(),
                CategoryHierarchy = new(),
                TagSimilarities = new()
            };
            query.Sort = null;
            var products = await _productRepository.GetProductsAsync(query);
            // Load product category, brand and tag relationships
            foreach (var product in products)
            {
                // Products without a category get no entry, so later TryGetValue lookups miss for
                // them.
                if (product.ProductCategoryId.IsNotNullOrEmpty())
                    relationships.ProductCategories[product.Id] = product.ProductCategoryId.Value;
                // The brand label falls back from Brand.Name to the brand's TagData.FullName, and
                // to an empty string when there is no brand.
                relationships.ProductBrands[product.Id] =
                    product.Brand?.Name.IsNotNullOrEmpty() == true
                        ? product.Brand.Name
                        : product.Brand?.TagData?.FullName ?? "";
                //Load Product Tags
                var productTags = await _tagService.GetProductTagsAsync(new ProductTagQuery()
                    { ProductId = product.Id });
                relationships.ProductTags[product.Id] = productTags.Select(t => t.Id).ToList();
            }

            // Build tag similarity matrix
            foreach (var productTags in relationships.ProductTags)
            {
                // Every product is compared with every other, so this step grows quadratically.
                // Example: A has t1,t2, B has t2 and C has t3, so A maps to [B], B to [A] and C to
                // an empty list.
                var similarProducts = relationships.ProductTags
                    .Where(pt => pt.Key != productTags.Key &&
                                 pt.Value.Intersect(productTags.Value).Any())
                    .Select(pt => pt.Key)
                    .ToList();

                relationships.TagSimilarities[productTags.Key] = similarProducts;
            }


            await _oeCore.CachemeAsync(cacheKey, relationships);
            return relationships;
        });
    }

    /// <summary>
    /// Weighted sum of four parts: collaborative 0.4, content 0.3, performance 0.2 and trending
    /// 0.1. Each part is already capped at 1.0, so the sum cannot exceed 1.0 even before the final
    /// Min.
    /// </summary>
    private async Task<double> CalculateRecommendationScore(
        Product product,
        CustomerPurchaseHistory? customerHistory,
        ProductPerformanceCollection? productPerformances,
        ProductRelationships? productRelationships)
    {
        var score = 0.0;

        // Collaborative filtering score (40% weight)
        score += await CalculateCollaborativeScore(product, customerHistory, productRelationships) * 0.4;

        // Content-based filtering score (30% weight)
        score += CalculateContentBasedScore(product, customerHistory, productRelationships) * 0.3;

        // Product performance score (20% weight)
        score += CalculatePerformanceScore(product, productPerformances) * 0.2;

        // Trending score (10% weight)
        score += CalculateTrendingScore(product, productPerformances) * 0.1;

        return Math.Min(score, 1.0);
    }

    /// <summary>
    /// Returns 0 for a customer with no purchases. Otherwise each bought product sharing a tag with
    /// this one adds tag overlap × recency × volume × 0.1; category and brand bonuses follow.
    /// Example: overlap 1/3, bought 90 days ago (about 0.75) and 5 times (0.5) adds about 0.0125.
    /// </summary>
    private async Task<double> CalculateCollaborativeScore(
        Product product,
        CustomerPurchaseHistory customerHistory,
        ProductRelationships productRelationships)
    {
        // If customer has no purchase history, return 0 for collaborative component
        if (customerHistory.PurchasedProducts.Count == 0)
            return 0.0;
        var score = 0.0;

        // Tag-based collaborative filtering using pre-computed relationships
        if (productRelationships.ProductTags.TryGetValue(product.Id, out var tags))
        {
            foreach (var similarProductId in productRelationships.TagSimilarities.GetValueOrDefault(product.Id, new()))
            {
                if (customerHistory.PurchasedProducts.ContainsKey(similarProductId))
                {
                    var purchaseInfo = customerHistory.PurchasedProducts[similarProductId];
                    var tagSimilarity = CalculateTagSimilarity(tags,
                        productRelationships.ProductTags.GetValueOrDefault(similarProductId, new()));
                    var recencyWeight = CalculateRecencyWeight(purchaseInfo.LastPurchaseDate);
                    // Ten or more purchases give the full weight of 1.0.
                    var purchaseWeight = Math.Min(purchaseInfo.PurchaseCount / 10.0, 1.0);

                    score += tagSimilarity * recencyWeight * purchaseWeight * 0.1;
                }
            }
        }

        // Category match bonus
        var productCategory = product.ProductCategoryId.GetValueOrDefault();
        if (productCategory.IsNotNullOrEmpty() &&
            customerHistory.PreferredCategories.TryGetValue(productCategory, out var categoryPurchaseCount))
        {
            // One purchase in the category adds 0.2; two or more reach the 0.3 cap.
            score += Math.Min(categoryPurchaseCount / 5.0, 0.3);
        }

        // Brand preference bonus
        if (product.Brand?.Name.IsNotNullOrEmpty() == true)
            if (customerHistory.PreferredBrands.ContainsKey(product.Brand?.Name))
            {
                var brandPurchaseCount = customerHistory.PreferredBrands[product.Brand?.Name];
                // A single purchase gives 1/3, already above the 0.2 cap, so any purchase of the
                // brand adds exactly 0.2.
                score += Math.Min(brandPurchaseCount / 3.0, 0.2);
            }

        return Math.Min(score, 1.0);
    }

    /// <summary>
    /// Sums three capped parts: category up to 0.4, brand up to 0.3 and tags up to 0.3, so the
    /// total peaks at 1.0.
    /// </summary>
    private double CalculateContentBasedScore(
        Product product,
        CustomerPurchaseHistory customerHistory,
        ProductRelationships productRelationships)
    {
        var score = 0.0;

        if (product.ProductCategoryId.IsNotNullOrEmpty())
        {
            // Category similarity using pre-computed relationships
            if (customerHistory.PreferredCategories.TryGetValue(product.ProductCategoryId.Value,
                    out var categoryPurchaseCount))
            {
                // Three purchases in the category give 0.3; four or more reach the 0.4 cap.
                score += Math.Min(categoryPurchaseCount / 10.0, 0.4);
            }
        }

        // Brand similarity using batch data
        if (!string.IsNullOrEmpty(product.Brand?.Name) &&
            customerHistory.PreferredBrands.TryGetValue(product.Brand.Name, out var brandPurchaseCount))
        {
            // One purchase of the brand adds 0.2; two or more reach the 0.3 cap.
            score += Math.Min(brandPurchaseCount / 5.0, 0.3);
        }

        // Tag preference scoring using pre-computed relationships
        if (productRelationships.ProductTags.TryGetValue(product.Id, out var tags))
        {
            // Calculate overall tag preference score
            var customerTagPreferences = new Dictionary<DbObjectId, int>();
            // Counts, per tag, how many purchased products carry it; purchased products without a
            // tag entry are skipped.
            foreach (var purchasedProductId in customerHistory.PurchasedProducts.Keys)
            {
                if (productRelationships.ProductTags.ContainsKey(purchasedProductId))
                {
                    foreach (var tagId in productRelationships.ProductTags[purchasedProductId])
                    {
                        customerTagPreferences[tagId] = customerTagPreferences.GetValueOrDefault(tagId, 0) + 1;
                    }
                }
            }

            // Score based on how many of the product's tags match customer preferences
            double tagScore = 0;
            foreach (var tagId in tags)
            {
                if (customerTagPreferences.ContainsKey(tagId))
                {
                    // Adds the share of purchases carrying each of the product's tags. Example: a
                    // tag on 2 of 4 purchases adds 0.5, which the cap below cuts to 0.3. No
                    // division by zero occurs: with no purchases the preference map stays empty.
                    tagScore += (double)customerTagPreferences[tagId] / customerHistory.PurchasedProducts.Count;
                }
            }

            score += Math.Min(tagScore, 0.3);
        }

        return Math.Min(score, 1.0);
    }

    /// <summary>
    /// Blends sales, rating, views and enquiries from the product's performance overview; a product
    /// without a record scores 0. The collection is scanned once per scored product.
    /// </summary>
    private double CalculatePerformanceScore(Product product, ProductPerformanceCollection? performances)
    {
        var performance = performances?.FirstOrDefault(p => p.ProductId == product.Id)?.Overview;
        if (performance == null)
            return 0.0;

        var score = 0.0;

        // Sales count weight (40%)
        var salesScore = Math.Min(performance.SalesCount / 100.0, 1.0);
        score += salesScore * 0.4;

        // Average rating weight (30%)
        var ratingScore = 0.0;
        if (performance.TotalReviews > 0)
        {
            // An average of 2 stars or less gives 0 or below, clamped to 0 further down; 5 stars
            // gives 1.
            ratingScore = (performance.AverageStars - 2.0) / 3.0; // Normalize from 2-5 to 0-1
            // Fewer than 20 reviews scale the rating down; 10 reviews halve it.
            ratingScore *= Math.Min(performance.TotalReviews / 20.0, 1.0); // Weight by number of reviews
        }

        score += Math.Max(ratingScore, 0.0) * 0.3;

        // Web views weight (20%)
        var viewScore = Math.Min(performance.WebViewCount / 1000.0, 1.0);
        score += viewScore * 0.2;

        // Enquiry conversion rate (10%)
        var enquiryScore = Math.Min(performance.EnquiryCount / 50.0, 1.0);
        score += enquiryScore * 0.1;

        // Example: 50 sales (0.2), 4.4 stars over 10 reviews (0.8 halved to 0.4, × 0.3 = 0.12),
        // 2000 views (0.2) and 5 enquiries (0.01) give 0.53.
        return Math.Min(score, 1.0);
    }

    /// <summary>
    /// Favours recent and frequent activity; a missing record scores 0. The recency part is skipped
    /// when LastSaleOnUtc is DateTime.MinValue, which the code treats as no recorded sale.
    /// </summary>
    private double CalculateTrendingScore(Product product, ProductPerformanceCollection? performances)
    {
        var performance = performances?.FirstOrDefault(p => p.ProductId == product.Id)?.Overview;
        if (performance == null)
            return 0.0;

        var score = 0.0;

        // Recent activity score (50%)
        if (performance.LastSaleOnUtc != DateTime.MinValue)
        {
            var daysSinceLastSale = (DateTime.UtcNow - performance.LastSaleOnUtc).TotalDays;
            // Linear decay: a sale 6 days ago gives 0.8, and 30 days or more gives 0.
            var recencyScore = Math.Max(0, 1.0 - daysSinceLastSale / 30.0); // Decay over 30 days
            score += recencyScore * 0.5;
        }

        // Sales velocity (30%)
        var salesVelocity = Math.Min(performance.SalesCount / 50.0, 1.0);
        score += salesVelocity * 0.3;

        // View momentum (20%)
        var viewMomentum = Math.Min(performance.WebViewCount / 500.0, 1.0);
        score += viewMomentum * 0.2;

        // Example: last sale 6 days ago (0.4), 25 sales (0.15) and 250 views (0.1) give 0.65.
        return Math.Min(score, 1.0);
    }

    /// <summary>
    /// Jaccard overlap: shared tags divided by distinct tags across both lists. Example: {t1,t2}
    /// and {t2,t3} give 1/3. If either list is empty, the result is 0.
    /// </summary>
    private double CalculateTagSimilarity(List<DbObjectId> tags1, List<DbObjectId> tags2)
    {
        if (!tags1.Any() || !tags2.Any())
            return 0.0;

        var intersection = tags1.Intersect(tags2).Count();
        var union = tags1.Union(tags2).Count();

        return union > 0 ? (double)intersection / union : 0.0;
    }

    /// <summary>
    /// Decays linearly from 1.0 on the day of purchase to 0 at 365 days or more; 90 days gives
    /// about 0.75. Only the lower bound is clamped, so a date later than now gives more than 1.
    /// </summary>
    private static double CalculateRecencyWeight(DateTime lastPurchaseDate)
    {
        var daysSincePurchase = (DateTime.UtcNow - lastPurchaseDate).TotalDays;
        return Math.Max(0, 1.0 - daysSincePurchase / 365.0); // Decay over 365 days
    }
}
