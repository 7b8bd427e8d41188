/*
 * Builds product recommendation lists: a customer with a positive id gets a personalized ranking,
 * and anyone else gets a blended list from best-selling, trending, popular-category and high-rated
 * products. A personalized run that keeps no products also falls back to the blended list. The
 * personalized path loads candidate products, a purchase history, performance rows and tag,
 * category and brand relationships, scores each candidate with four weighted sub-scores, and keeps
 * the top 20. Most loading methods hand their work to _oeCore.FindmeAsync under a key built from
 * the Md5Encrypt value of the JSON-serialized query. Queries are cloned through a JSON round trip
 * before their Sort is changed, but some steps write PageSize, Statuses, ProductIds or CategoryIds
 * onto the query they were given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common.Customers;
using TorroZo.Common.Products;
using TorroZo.Common.Sales;
using TorroZo.Common.Tags;
using TorroZo.Data.Repositories.Products;
using TorroZo.Services.Storage;
using TorroZo.Services.Tags;

namespace TorroZo.Services.Products.Engines;

/// <summary>
/// Holds only the injected services; every call works from its query argument, and the cache behind
/// _oeCore is the only state shared across calls.
/// </summary>
public class ProductRecommendationEngine
{
    private readonly OeCore _oeCore;
    private readonly ProductRepository _productRepository;
    private readonly ProductPerformanceService _productPerformanceService;
    private readonly TagService _tagService;
    private readonly StorageService _storageService;

    public ProductRecommendationEngine(OeCore oeCore,
        ProductRepository productRepository,
        ProductPerformanceService productPerformanceService,
        TagService tagService,
        StorageService storageService)
    {
        _oeCore = oeCore;
        _productRepository = productRepository;
        _productPerformanceService = productPerformanceService;
        _tagService = tagService;
        _storageService = storageService;
    }

    /// <summary>
    /// Entry point; the result depends on CustomerId and on every other field of the query, since
    /// all of them feed the cache key.
    /// </summary>
    public async Task<ProductCollection> GetRecommendedProductsAsync(ProductQuery query)
    {
        // For anonymous customers or customers with minimal history, return general recommendations
        if (query.CustomerId is null or <= 0)
            return await GetGeneralRecommendationsAsync(query);

        // The key covers the whole serialized query, so a change to any field, such as PageSize,
        // produces a separate cache entry.
        var cacheKey = $"product_recommendation_{(ObjectUtils.JsonSerialize(query, true)).Md5Encrypt()}";

        // Cache the final recommendations
        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            // Get optimized recommendation data
            var recommendationData = await GetOptimizedRecommendationDataAsync(query);

            // Candidates with a combined score of 0.1 or below are already removed here, so
            // finalRecommendations may be shorter than 20 or empty.
            var recommendedProducts = await CalculateRecommendationScoresBatchAsync(
                recommendationData.CandidateProducts,
                recommendationData.CustomerHistory,
                recommendationData.ProductPerformances,
                recommendationData.ProductRelationships);

            // Sort by score and return top recommendations
            var finalRecommendations = recommendedProducts
                .OrderByDescending(x => x.score)
                .Take(20) // Limit to top 20 recommendations
                .Select(x => x.product)
                .ToList();

            // An empty ranking falls through to the general list, which also changes PageSize and
            // Statuses on this same query object.
            if (finalRecommendations.Count > 0)
            {
                var result = new ProductCollection();
                result.AddRange(finalRecommendations);
                return result;
            }

            // Fallback to general recommendations if no personalized ones found
            return await GetGeneralRecommendationsAsync(query);
        });
    }

    /// <summary>
    /// Splits PageSize into roughly 40% best sellers, 30% trending and the rest popular-category
    /// products; high-rated products then fill any gap up to PageSize.
    /// </summary>
    private async Task<ProductCollection> GetGeneralRecommendationsAsync(ProductQuery productQuery)
    {
        // Ensure minimum page size
        if (productQuery.PageSize <= 10)
            productQuery.PageSize = 10;

        // PageSize and Statuses are set on the caller's query before the key is built, so the key
        // reflects the adjusted values and the caller sees them afterwards.
        productQuery.Statuses = [EntityStatus.Active];

        var cacheKey = $"general_recommendation_{(ObjectUtils.JsonSerialize(productQuery, true)).Md5Encrypt()}";
        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            var recommendations = new ProductCollection();
            // Carries unused quota forward: whatever a source fails to return is added to the next
            // source's page size.
            var remainingSlots = 0;

            // Get best selling products (40% of recommendations)
            var bestSellingProductsQuery = ObjectUtils.JsonSerialize(productQuery, true).JsonDeserialize<ProductQuery>(true);
            // Math.Round uses banker's rounding here; with PageSize 15 best sellers get 6, and
            // trending gets 4 because 4.5 rounds to the even 4.
            bestSellingProductsQuery.PageSize = (int)Math.Round(productQuery.PageSize * 0.4, 0);
            var bestSellingProducts = await GetBestSellingProductsAsync(bestSellingProductsQuery);
            // If best sellers return 2 of 4 requested (PageSize 10), remainingSlots is 2 and
            // trending then asks for 3 + 2 = 5.
            remainingSlots = bestSellingProductsQuery.PageSize - bestSellingProducts.Count;

            // Add best sellers
            foreach (var product in bestSellingProducts.Where(product => recommendations.All(c => c.Id != product.Id)))
            {
                recommendations.Add(product);
            }

            // Get trending products (30% of recommendations)
            var trendingProductsQuery = ObjectUtils.JsonSerialize(productQuery, true).JsonDeserialize<ProductQuery>(true);
            // The 30% share is rounded again on the next statement rather than read back from this
            // query, because this PageSize already includes the carried slots.
            trendingProductsQuery.PageSize = (int)Math.Round(productQuery.PageSize * 0.3, 0) + remainingSlots;
            var trendingProducts = await GetTrendingProductsAsync(trendingProductsQuery);
            remainingSlots = trendingProductsQuery.PageSize - trendingProducts.Count;

            // Add trending products
            foreach (var product in trendingProducts.Where(product => recommendations.All(c => c.Id != product.Id)))
            {
                recommendations.Add(product);
            }

            // Get popular category products (20% of recommendations)
            var popularCategoryProductsQuery = ObjectUtils.JsonSerialize(productQuery, true).JsonDeserialize<ProductQuery>(true);

            // Gets whatever PageSize the first two base shares leave plus trending's shortfall;
            // PageSize 10 gives 10 - 4 - 3 = 3, and PageSize 15 gives 15 - 6 - 4 = 5.
            popularCategoryProductsQuery.PageSize = productQuery.PageSize
                                                    - bestSellingProductsQuery.PageSize
                                                    - (int)Math.Round(productQuery.PageSize * 0.3, 0)
                                                    + remainingSlots;

            var popularCategoryProducts = await GetPopularCategoryProductsAsync(popularCategoryProductsQuery);

            // Add popular category products
            foreach (var product in popularCategoryProducts.Where(product => recommendations.All(c => c.Id != product.Id)))
            {
                recommendations.Add(product);
            }

            // Get high-rated products
            var highRatedProductsQuery = ObjectUtils.JsonSerialize(productQuery, true).JsonDeserialize<ProductQuery>(true);

            // Runs with the unchanged PageSize; the Take below limits how many are added to the
            // space still free, which makes up for duplicates skipped by the Id checks above.
            var highRatedProducts = await GetHighRatedProductsAsync(highRatedProductsQuery);

            // Add high - rated products

            foreach (var product in highRatedProducts.Where(product => recommendations.All(c => c.Id != product.Id)).Take(productQuery.PageSize - recommendations.Count))
            {
                recommendations.Add(product);
            }

            // Final fallback - get any available products
            if (recommendations.Count == 0)
            {
                // Reached only when all four sources add nothing; the repository then lists
                // products directly, with only the Active status and a PageSize of at least 10
                // applied above.
                productQuery.Sort = null; // Remove sorting for fallback
                return await _productRepository.GetProductsAsync(productQuery);
            }

            return recommendations;
        });
    }

    /// <summary>
    /// Ranks performance rows by sales and then views, and loads the matching products by id.
    /// </summary>
    private async Task<ProductCollection> GetBestSellingProductsAsync(ProductQuery query)
    {
        var cacheKey = $"best_selling_{ObjectUtils.JsonSerialize(query, true).Md5Encrypt()}";

        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            // The clone keeps the ranking Sort off the query that is later sent to the product
            // repository.
            var performanceQuery = ObjectUtils.JsonSerialize(query, true).JsonDeserialize<ProductQuery>(true);
            performanceQuery.Sort = "SalesCount desc, WebViewCount desc";

            var bestSellingPerformances = await _productPerformanceService.GetProductPerformancesAsync(performanceQuery);

            // Get the actual products
            query.ProductIds = [.. bestSellingPerformances.Select(c => c.ProductId)];
            // query.ProductIds has just been set to the ranked ids; the order of the returned
            // products depends on the repository.
            var products =  await _productRepository.GetProductsAsync(query);

            // Stores the list under the same key again that FindmeAsync was given.
            await _oeCore.CachemeAsync(cacheKey, products, cacheTypeId: 3, 86400); // Cache for 24 hours
            return products;
        });
    }

    /// <summary>
    /// Same pattern as best sellers, but performance rows are ranked by the most recent view and
    /// sale before the counts.
    /// </summary>
    private async Task<ProductCollection> GetTrendingProductsAsync(ProductQuery query)
    {
        var cacheKey = $"trending_{ObjectUtils.JsonSerialize(query, true).Md5Encrypt()}";

        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            var trendingQuery = ObjectUtils.JsonSerialize(query, true).JsonDeserialize<ProductQuery>(true);
            trendingQuery.Sort = "LastWebViewOnUtc desc, LastSaleOnUtc desc, WebViewCount desc, SalesCount desc";

            var trendingPerformances = await _productPerformanceService.GetProductPerformancesAsync(trendingQuery);

            // Get the actual products
            query.ProductIds = [.. trendingPerformances.Select(c => c.ProductId)];
            var products = await _productRepository.GetProductsAsync(query);

            await _oeCore.CachemeAsync(cacheKey, products, cacheTypeId: 3, 86400); // Cache for 24 hours
            return products;
        });
    }

    /// <summary>
    /// Finds the most viewed and sold categories, then the performance rows in those categories,
    /// then the products themselves.
    /// </summary>
    private async Task<ProductCollection> GetPopularCategoryProductsAsync(ProductQuery query)
    {
        var cacheKey = $"popular_category_{ObjectUtils.JsonSerialize(query, true).Md5Encrypt()}";
        // Declared outside the lambda so the empty-id early return below has an empty collection
        // to hand back.
        var result = new ProductCollection();

        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            // Get popular categories first
            var categoryQuery = ObjectUtils.JsonSerialize(query, true).JsonDeserialize<ProductQuery>(true);
            categoryQuery.Sort = "WebViewCount desc, SalesCount desc";

            var popularCategories = await _productPerformanceService.GetProductCategoryPerformanceAsync(categoryQuery);

            // With no categories the method returns early and never calls CachemeAsync.
            if (popularCategories.Count == 0)
                return new ProductCollection();

            // Get products from popular categories
            query.CategoryIds = [.. popularCategories.Select(c => c.CategoryId)];
            // query now carries CategoryIds, so this goes through the cached performance lookup
            // below with its own key.
            var categoryProducts = await GetProductPerformancesAsync(query);

            // Product ids come from the performance rows in the chosen categories; an empty list
            // returns the empty result without caching it.
            query.ProductIds = [.. categoryProducts.Select(c => c.ProductId)];
            if(query.ProductIds.Length == 0)
                return result; // No products found in popular categories

            // Clears the caller's sort so the repository is not asked to order products by
            // performance columns.
            query.Sort = null;

            result = await _productRepository.GetProductsAsync(query);

            await _oeCore.CachemeAsync(cacheKey, result, cacheTypeId: 3, 86400); // Cache for 24 hours

            return result;

        });
    }

    /// <summary>
    /// Ranks performance rows by average stars and then review count, and loads those products.
    /// </summary>
    private async Task<ProductCollection> GetHighRatedProductsAsync(ProductQuery query)
    {
        var cacheKey = $"high_rated_{ObjectUtils.JsonSerialize(query, true).Md5Encrypt()}";

        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            var highRatedQuery = ObjectUtils.JsonSerialize(query, true).JsonDeserialize<ProductQuery>(true);
            highRatedQuery.Sort = "AverageStars desc, TotalReviews desc";

            var highRatedPerformances = await _productPerformanceService.GetProductPerformancesAsync(highRatedQuery);

            // Get the actual products
            query.ProductIds = [.. highRatedPerformances.Select(c => c.ProductId)];
            var products = await _productRepository.GetProductsAsync(query);

            await _oeCore.CachemeAsync(cacheKey, products, cacheTypeId: 3, 86400); // Cache for 24 hours
            return products;
        });
    }

    /// <summary>
    /// Precondition: query.CustomerId has a value, which GetRecommendedProductsAsync ensures by
    /// routing null or non-positive ids elsewhere.
    /// </summary>
    private async Task<OptimizedRecommendationData> GetOptimizedRecommendationDataAsync(ProductQuery query)
    {
        // Get all required data in parallel with optimized queries
        var candidateProducts = await GetCandidateProductsAsync(query);
        // The candidate list is awaited first; these three tasks start only afterwards and then
        // run at the same time.
        var customerHistoryTask = GetOptimizedCustomerHistoryAsync(query.CustomerId!.Value);
        var productPerformancesTask = GetProductPerformancesAsync(query);
        var productRelationshipsTask = GetProductRelationshipsAsync(query);

        // Awaiting each finished task below returns its stored result without waiting again.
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
    /// Keyed only by customer id, so the history is shared across every query for that customer.
    /// </summary>
    private async Task<CustomerPurchaseHistory> GetOptimizedCustomerHistoryAsync(long customerId)
    {
        var cacheKey = $"cust_hist_{customerId}";

        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            var history = await GetCustomerPurchaseHistoryOptimizedAsync(customerId);
            await _oeCore.CachemeAsync(cacheKey, history, cacheTypeId: 3, 86400); // Cache for 24 hours
            return history;
        });
    }

    /// <summary>
    /// Loads products with the query's own filters and paging, with sort removed, and keeps only
    /// Active ones; inactive products are dropped after paging, so fewer than PageSize may come
    /// back.
    /// </summary>
    private async Task<List<Product>> GetCandidateProductsAsync(ProductQuery query)
    {
        var cacheKey = $"candidates_{ObjectUtils.JsonSerialize(query, true).Md5Encrypt()}";

        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            var productsQuery = ObjectUtils.JsonSerialize(query, true).JsonDeserialize<ProductQuery>(true);
            productsQuery.Sort = null;
            var products = await _productRepository.GetProductsAsync(productsQuery);
            // ToList turns the repository collection into the List<Product> that the scoring step
            // iterates by index.
            return products.Where(p => p.Status == EntityStatus.Active).ToList();
        });
    }

    /// <summary>
    /// Scores candidates 50 at a time: all scores in a batch are awaited together before the next
    /// batch starts.
    /// </summary>
    private async Task<List<(Product product, double score)>> CalculateRecommendationScoresBatchAsync(
        List<Product> candidateProducts,
        CustomerPurchaseHistory customerHistory,
        ProductPerformanceCollection productPerformances,
        ProductRelationships productRelationships)
    {
        // Batch 2 of 120 candidates covers indexes 50 to 99, and the last batch holds the
        // remaining 20.
        var batchSize = 50; // Process in batches to avoid memory issues
        var scoredProducts = new List<(Product product, double score)>();

        for (var i = 0; i < candidateProducts.Count; i += batchSize)
        {
            var batch = candidateProducts.Skip(i).Take(batchSize);
            var batchTasks = batch.Select(async product =>
            {
                var score = await CalculateRecommendationScore(product, customerHistory, productPerformances,
                    productRelationships);
                // Scores at or below 0.1 are replaced with 0, so the filter below drops them; a
                // product scoring exactly 0.1 is excluded.
                return score > 0.1 ? (product, score) : (product, 0);
            });

            var batchResults = await Task.WhenAll(batchTasks);
            scoredProducts.AddRange(batchResults.Where(x => x.Item2 > 0.1));
        }

        return scoredProducts;
    }

    private async Task<CustomerPurchaseHistory> GetCustomerPurchaseHistoryAsync(long customerId)
    {
        var cacheKey = $"customer_history_{customerId}";

        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            var orders = await _productRepository.GetCustomerSalesOrdersAsync(customerId);
            var history = new CustomerPurchaseHistory
            {
                CustomerId = customerId,
                TotalOrders = orders.Count,
                TotalSpent = orders.Sum(order => order.OrderTotal),
                PurchasedProducts = new Dictionary<long, ProductPurchaseInfo>(),
                PreferredCategories = new Dictionary<long, int>(),
                PreferredBrands = new Dictionary<string, int>(),
                PreferredTags = new Dictionary<long, int>()
            };

            // Analyze purchase patterns
            foreach (var order in orders)
            foreach (var item in order.OrderItems)
                if (history.PurchasedProducts.TryGetValue(item.ProductId, out var value))
                {
                    value.PurchaseCount += (int)item.Quantity;
                    value.TotalSpent += item.Quantity * item.UnitPriceExclTax;
                    value.LastPurchaseDate = order.CreatedOnUtc > value.LastPurchaseDate
                        ? order.CreatedOnUtc
                        : value.LastPurchaseDate;
                }
                else
                {
                    history.PurchasedProducts[item.ProductId] = new ProductPurchaseInfo
                    {
                        ProductId = item.ProductId,
                        PurchaseCount = (int)item.Quantity,
                        LastPurchaseDate = order.CreatedOnUtc,
                        TotalSpent = item.Quantity * item.UnitPriceExclTax
                    };
                }

            // Get product categories and brands for preferred ones
            var purchasedProductIds = history.PurchasedProducts.Keys.ToList();
            if (purchasedProductIds.Any())
            {
                var products = await _productRepository.GetProductsAsync(new ProductQuery
                {
                    ProductIds = purchasedProductIds.ToArray(),
                    PageSize = purchasedProductIds.Count
                });

                foreach (var product in products)
                {
                    if (product.ProductCategoryId > 0)
                        history.PreferredCategories[product.ProductCategoryId] =
                            history.PreferredCategories.GetValueOrDefault(product.ProductCategoryId, 0) + 1;

                    if (!string.IsNullOrEmpty(product.BrandName))
                        history.PreferredBrands[product.BrandName] =
                            history.PreferredBrands.GetValueOrDefault(product.BrandName, 0) + 1;
                }
            }

            await _oeCore.CachemeAsync(cacheKey, history, cacheTypeId: 3, 86400); // Cache for 24 hours
            return history;
        });
    }

    /// <summary>
    /// Maps pre-aggregated per-product rows from the repository into a CustomerPurchaseHistory.
    /// </summary>
    private async Task<CustomerPurchaseHistory> GetCustomerPurchaseHistoryOptimizedAsync(long customerId)
    {
        var historyData = await _productRepository.GetCustomerPurchaseHistoryOptimizedAsync(customerId);

        // TotalOrders adds each product row's OrderCount, so one order holding three different
        // products adds 3.
        var history = new CustomerPurchaseHistory
        {
            CustomerId = customerId,
            TotalOrders = historyData.PurchaseData.Sum(p => p.OrderCount),
            TotalSpent = historyData.PurchaseData.Sum(p => p.TotalSpent),
            PurchasedProducts = new Dictionary<long, ProductPurchaseInfo>(),
            PreferredCategories = new Dictionary<long, int>(),
            PreferredBrands = new Dictionary<string, int>(),
            PreferredTags = new Dictionary<long, int>()
        };

        // Convert optimized data to legacy format
        foreach (var purchaseData in historyData.PurchaseData)
        {
            // A later row with the same ProductId replaces the earlier entry, while category and
            // brand counts keep adding.
            history.PurchasedProducts[purchaseData.ProductId] = new ProductPurchaseInfo
            {
                ProductId = purchaseData.ProductId,
                PurchaseCount = purchaseData.TotalQuantity,
                LastPurchaseDate = purchaseData.LastPurchaseDate,
                TotalSpent = purchaseData.TotalSpent
            };

            // Update preferred categories
            if (purchaseData.ProductCategoryId > 0)
                history.PreferredCategories[purchaseData.ProductCategoryId] =
                    history.PreferredCategories.GetValueOrDefault(purchaseData.ProductCategoryId, 0) + purchaseData.OrderCount;

            // Update preferred brands
            if (!string.IsNullOrEmpty(purchaseData.BrandName))
                history.PreferredBrands[purchaseData.BrandName] =
                    history.PreferredBrands.GetValueOrDefault(purchaseData.BrandName, 0) + purchaseData.OrderCount;
        }

        return history;
    }

    /// <summary>
    /// The key covers every query field, so a CategoryIds change, as made in the popular-category
    /// path, gets its own entry.
    /// </summary>
    private async Task<ProductPerformanceCollection> GetProductPerformancesAsync(ProductQuery productQuery)
    {
        var cacheKey = $"product_performances_{ObjectUtils.JsonSerialize(productQuery, true).Md5Encrypt()}";

        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            // Get all product performances
            var allPerformances = await _productPerformanceService.GetProductPerformancesAsync(productQuery);
            await _oeCore.CachemeAsync(cacheKey, allPerformances, cacheTypeId: 3, 86400);
            return allPerformances;
        });
    }

    /// <summary>
    /// Builds lookups keyed by LegacyId: category id, brand name, tag ids, and for each product the
    /// other products sharing at least one tag.
    /// </summary>
    private async Task<ProductRelationships> GetProductRelationshipsAsync(ProductQuery query)
    {
        var cacheKey = $"product_relationships_{ObjectUtils.JsonSerialize(query, true).Md5Encrypt()}";

        return await _oeCore.FindmeAsync(cacheKey, false, true, null, async () =>
        {
            var relationships = new ProductRelationships
            {
                ProductTags = new Dictionary<long, List<long>>(),
                ProductCategories = new Dictionary<long, long>(),
                ProductBrands = new Dictionary<long, string>(),
                CategoryHierarchy = new Dictionary<long, List<long>>(),
                TagSimilarities = new Dictionary<long, List<long>>()
            };

            // Get all products with their relationships
            var productsQuery = ObjectUtils.JsonSerialize(query, true).JsonDeserialize<ProductQuery>(true);
            productsQuery.Sort = null;

            var products = await _productRepository.GetProductsAsync(productsQuery);

            foreach (var product in products)
            {
                // Later products with the same LegacyId overwrite earlier entries.
                relationships.ProductCategories[product.LegacyId] = product.ProductCategoryId;
                relationships.ProductBrands[product.LegacyId] = product.BrandName ?? "";

                // Get product tags
                var productTags = await _tagService.GetProductTagsAsync(new ProductTagQuery
                {
                    ProductId =  product.LegacyId
                });

                // Tags are fetched one product at a time, so the number of tag service calls grows
                // with the size of the product page.
                relationships.ProductTags[product.LegacyId] = productTags.Select(t => t.TagId).ToList();
            }

            // Calculate tag similarities
            foreach (var productTags in relationships.ProductTags)
            {
                // Compares every product with every other, so n products cost n times n list
                // intersections; products with no tags end with an empty similarity list.
                var similarProducts = relationships.ProductTags
                    .Where(pt => pt.Key != productTags.Key &&
                                 pt.Value.Intersect(productTags.Value).Any())
                    .Select(pt => pt.Key)
                    .ToList();

                relationships.TagSimilarities[productTags.Key] = similarProducts;
            }

            await _oeCore.CachemeAsync(cacheKey, relationships, cacheTypeId: 3, 86400); // Cache for 24 hours
            return relationships;
        });
    }

    /// <summary>
    /// Weights the sub-scores 0.4, 0.3, 0.2 and 0.1; each is capped at 1.0, so the sum cannot
    /// exceed 1.0 before the final cap.
    /// </summary>
    private async Task<double> CalculateRecommendationScore(Product product, CustomerPurchaseHistory customerHistory,
        ProductPerformanceCollection productPerformances, ProductRelationships productRelationships)
    {
        var score = 0.0;

        // Collaborative filtering score
        score += await CalculateCollaborativeScore(product, customerHistory, productRelationships) * 0.4;

        // Content-based score
        score += CalculateContentBasedScore(product, customerHistory, productRelationships) * 0.3;

        // Performance score
        score += CalculatePerformanceScore(product, productPerformances) * 0.2;

        // Trending score
        score += CalculateTrendingScore(product, productPerformances) * 0.1;

        // A product scoring 0.5 collaborative, 0.2 content, 0.535 performance and 0.59 trending
        // totals 0.2 + 0.06 + 0.107 + 0.059 = 0.426.
        return Math.Min(score, 1.0);
    }

    /// <summary>
    /// Returns 0 for a customer with no purchases; otherwise adds tag-similarity, category and
    /// brand terms and caps the sum at 1.0.
    /// </summary>
    private async Task<double> CalculateCollaborativeScore(Product product, CustomerPurchaseHistory customerHistory,
        ProductRelationships relationships)
    {
        if (customerHistory.PurchasedProducts.Count == 0)
            return 0.0;

        var score = 0.0;

        // Tag similarity
        if (relationships.ProductTags.TryGetValue(product.LegacyId, out var productTags))
            foreach (var similarProductId in relationships.TagSimilarities.GetValueOrDefault(product.LegacyId, []))
            {
                // Only similar products the customer has bought add to the score.
                if (!customerHistory.PurchasedProducts.ContainsKey(similarProductId)) continue;

                var purchaseInfo = customerHistory.PurchasedProducts[similarProductId];
                var tagSimilarity = CalculateTagSimilarity(productTags,
                    relationships.ProductTags.GetValueOrDefault(similarProductId, []));
                var recencyWeight = CalculateRecencyWeight(purchaseInfo.LastPurchaseDate);
                // Tags {1,2,3} against {2,3,4} give similarity 0.5; a purchase 73 days old gives
                // recency 0.8; 5 purchases give frequency 0.5; the item adds 0.5 × 0.8 × 0.5 × 0.1
                // = 0.02.
                var frequencyWeight = Math.Min(purchaseInfo.PurchaseCount / 10.0, 1.0);

                score += tagSimilarity * recencyWeight * frequencyWeight * 0.1;
            }

        // Category preference
        if (product.ProductCategoryId > 0 &&
            customerHistory.PreferredCategories.ContainsKey(product.ProductCategoryId))
        {
            var categoryPreference = customerHistory.PreferredCategories[product.ProductCategoryId];
            // A category count of 3 gives 0.6, capped to 0.3, so any count of 1.5 or more reaches
            // the cap.
            score += Math.Min(categoryPreference / 5.0, 0.3);
        }

        // Brand preference
        if (!string.IsNullOrEmpty(product.BrandName) &&
            customerHistory.PreferredBrands.ContainsKey(product.BrandName))
        {
            var brandPreference = customerHistory.PreferredBrands[product.BrandName];
            // A single purchase in the brand gives 0.333, which the cap reduces to 0.2.
            score += Math.Min(brandPreference / 3.0, 0.2);
        }

        return Math.Min(score, 1.0);
    }

    /// <summary>
    /// Matches category, brand and tags against the customer's history with gentler divisors than
    /// the collaborative score; the parts are capped at 0.4, 0.3 and 0.3.
    /// </summary>
    private double CalculateContentBasedScore(Product product, CustomerPurchaseHistory customerHistory,
        ProductRelationships relationships)
    {
        var score = 0.0;

        // Category match
        if (product.ProductCategoryId > 0 &&
            customerHistory.PreferredCategories.ContainsKey(product.ProductCategoryId))
        {
            var categoryPreference = customerHistory.PreferredCategories[product.ProductCategoryId];
            // A category count of 2 adds 0.2; the 0.4 cap is reached at a count of 4.
            score += Math.Min(categoryPreference / 10.0, 0.4);
        }

        // Brand match
        if (!string.IsNullOrEmpty(product.BrandName) && customerHistory.PreferredBrands.ContainsKey(product.BrandName))
        {
            var brandPreference = customerHistory.PreferredBrands[product.BrandName];
            score += Math.Min(brandPreference / 5.0, 0.3);
        }

        // Tag match
        if (relationships.ProductTags.ContainsKey(product.LegacyId))
        {
            var productTags = relationships.ProductTags[product.LegacyId];
            // Counts how many of the customer's purchased products carry each tag, using only
            // products present in the relationship map.
            var customerTags = new Dictionary<long, int>();

            // Build customer tag preferences
            foreach (var purchasedProductId in customerHistory.PurchasedProducts.Keys)
                if (relationships.ProductTags.ContainsKey(purchasedProductId))
                    foreach (var tagId in relationships.ProductTags[purchasedProductId])
                        customerTags[tagId] = customerTags.GetValueOrDefault(tagId, 0) + 1;

            // Calculate tag match score
            var tagMatchScore = 0.0;
            // Each shared tag adds the share of purchased products that carry it; 2 of 4 purchases
            // with the tag adds 0.5, which the cap below cuts to 0.3.
            foreach (var tagId in productTags)
                if (customerTags.ContainsKey(tagId))
                    tagMatchScore += (double)customerTags[tagId] / customerHistory.PurchasedProducts.Count;

            score += Math.Min(tagMatchScore, 0.3);
        }

        return Math.Min(score, 1.0);
    }

    /// <summary>
    /// Matches the performance row by LegacyId; a product without a row scores 0 here and in the
    /// trending score.
    /// </summary>
    private double CalculatePerformanceScore(Product product, ProductPerformanceCollection performances)
    {
        var performance = performances.FirstOrDefault(p => p.ProductId == product.LegacyId);
        if (performance == null)
            return 0.0;

        var score = 0.0;

        // Sales performance
        var salesScore = Math.Min(performance.SalesCount / 100.0, 1.0);
        score += salesScore * 0.4;

        // Rating performance
        var ratingScore = 0.0;
        if (performance.TotalReviews > 0)
        {
            // 4.5 stars gives 0.833, and 10 reviews halve it to 0.417; averages below 2.0 go
            // negative and are clamped to 0 below.
            ratingScore = (performance.AverageStars - 2.0) / 3.0; // 2.0-5.0 range to 0-1.0
            ratingScore *= Math.Min(performance.TotalReviews / 20.0, 1.0); // Weight by review count
        }

        // With 50 sales, 4.5 stars over 10 reviews, 2000 views and 5 enquiries: 0.2 + 0.125 + 0.2
        // + 0.01 = 0.535.
        score += Math.Max(ratingScore, 0) * 0.3;

        // Engagement performance
        var engagementScore = Math.Min(performance.WebViewCount / 1000.0, 1.0);
        score += engagementScore * 0.2;

        // Enquiry performance
        var enquiryScore = Math.Min(performance.EnquiryCount / 50.0, 1.0);
        score += enquiryScore * 0.1;

        return Math.Min(score, 1.0);
    }

    /// <summary>
    /// Combines how recent the last sale is with sales and view counts, using lower saturation
    /// points than the performance score (50 sales, 500 views).
    /// </summary>
    private double CalculateTrendingScore(Product product, ProductPerformanceCollection performances)
    {
        var performance = performances.FirstOrDefault(p => p.ProductId == product.LegacyId);
        if (performance == null)
            return 0.0;

        var score = 0.0;

        // Recent activity weight
        if (performance.LastSaleOnUtc != DateTime.MinValue)
        {
            // DateTime.MinValue marks a row with no sale, so that case adds no recency term
            // instead of a long negative decay.
            var daysSinceLastSale = (DateTime.UtcNow - performance.LastSaleOnUtc).TotalDays;
            var recencyScore = Math.Max(0, 1.0 - (daysSinceLastSale / 30.0)); // Decay over 30 days
            score += recencyScore * 0.5;
        }

        // Sales momentum
        var salesMomentum = Math.Min(performance.SalesCount / 50.0, 1.0);
        score += salesMomentum * 0.3;

        // View momentum
        var viewMomentum = Math.Min(performance.WebViewCount / 500.0, 1.0);
        score += viewMomentum * 0.2;

        return Math.Min(score, 1.0);
    }

    /// <summary>
    /// Jaccard index: shared tags divided by all distinct tags across both lists, returning 0 when
    /// either list is empty.
    /// </summary>
    private double CalculateTagSimilarity(List<long> tags1, List<long> tags2)
    {
        if (!tags1.Any() || !tags2.Any())
            return 0.0;

        var intersection = tags1.Intersect(tags2).Count();
        var union = tags1.Union(tags2).Count();

        // Both lists are non-empty at this point, so union is at least 1.
        return union > 0 ? (double)intersection / union : 0.0;
    }

    /// <summary>
    /// Falls linearly from 1 for a purchase today to 0 at 365 days and stays 0 after that; 73 days
    /// gives 0.8.
    /// </summary>
    private static double CalculateRecencyWeight(DateTime lastPurchaseDate)
    {
        var daysSincePurchase = (DateTime.UtcNow - lastPurchaseDate).TotalDays;
        return Math.Max(0, 1.0 - (daysSincePurchase / 365.0)); // Decay over 1 year
    }
}
