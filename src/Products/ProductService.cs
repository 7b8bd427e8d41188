/*
 * Assembles product data for storefront sites by reading products from the repository and
 * enriching each one into a SiteProduct with attributes, navigation categories, media, tier
 * prices, routes, stock, tags, variants and performance pulled from other services. Every public
 * read hands OeCore.FindmeAsync a key and a loader delegate, and each loader writes its own result
 * back through CachemeAsync. GetSiteProductsAsync loads a product list once and then passes each
 * product into GetSiteProductAsync, so the single-product path does not fetch it again.
 * Recommendations come from a ProductRecommendationEngine built over the same dependencies, and
 * GetRecommendedSiteProductsAsync runs its ids through the same enrichment path.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using TorroZo.Common;
using TorroZo.Common.Core;
using TorroZo.Common.Extensions;
using TorroZo.Common.Inventory;
using TorroZo.Common.Products;
using TorroZo.Common.Sites;
using TorroZo.Common.Storage;
using TorroZo.Common.Tags;
using TorroZo.Data.Repositories.Products;
using TorroZo.Data.Repositories.Sites;
using TorroZo.Restme;
using TorroZo.Services.Inventory;
using TorroZo.Services.Sites;
using TorroZo.Services.Storage;
using TorroZo.Services.Tags;
using TorroZo.Services.Products.Engines;

namespace TorroZo.Services.Products
{
    public class ProductService : IOEliteService
    {
        /// <summary>
        /// These fields are set only in the constructor; the engine field is the only one marked
        /// readonly.
        /// </summary>
        private OeCore _oeCore;
        private ProductRepository _repository;
        private SiteNavigationService _navigationService;
        private StorageService _storageService;
        private TierPriceService _tierPriceService;
        private SiteRouteService _siteRouteService;
        private ProductStockService _productStockService;
        private TagService _tagService;
        private ProductVariantService _productVariantService;
        private ProductPerformanceService _productPerformanceService;
        private readonly ProductRecommendationEngine _recommendationEngine;

        public ProductService(OeCore oeCore,
            ProductRepository repository,
            SiteNavigationService navigationService,
            StorageService storageService,
            TierPriceService priceService,
            SiteRouteService routeService,
            ProductStockService stockService,
            TagService tagService,
            ProductVariantService variantService,
            ProductPerformanceService productPerformanceService)
        {
            _oeCore = oeCore;
            _repository = repository;
            _navigationService = navigationService;
            _storageService = storageService;
            _tierPriceService = priceService;
            _siteRouteService = routeService;
            _productStockService = stockService;
            _tagService = tagService;
            _productVariantService = variantService;
            _productPerformanceService = productPerformanceService;

            // The engine receives the same OeCore, repository, performance, tag and storage
            // instances as this service.
            _recommendationEngine = new ProductRecommendationEngine(
                _oeCore, _repository, _productPerformanceService, _tagService, _storageService);
        }

        public Task<SiteProductCollection> GetSiteProductsAsync(SiteProductQuery query)
        {
            // The method is not async, so this exception is thrown to the caller directly instead
            // of surfacing through the returned task.
            if (query.SiteId <= 0)
            {
                throw new ArgumentException("Invalid site id", nameof(query.SiteId));
            }

            return _oeCore.FindmeAsync<SiteProductCollection>(query, false, true, null, async () =>
            {
                var result = new SiteProductCollection();

                // The list is read once here, so the per-product lookups below do not hit the
                // repository again for each product.
                var products = await _repository.GetProductsAsync(query);

                // Save caching for products but only if there is results
                if (products.Count > 0)
                {
                    // A JSON round trip turns the site query into a ProductQuery, so the raw
                    // product list is cached under the same key type that GetProductsAsync uses.
                    var queryCopy = StringExtensions
                        .JsonDeserialize<ProductQuery>(query.JsonSerialize());

                    _ = await _oeCore.CachemeAsync(queryCopy, products);
                }

                // Build the site product for each product
                if (products.Count > 0)
                {
                    // Each product is passed in as useProduct, and its own LegacyId is placed in
                    // ProductIds so the single-id check and the id match in GetSiteProductAsync
                    // both pass. The lambdas start as Select is enumerated, so all products are
                    // enriched concurrently.
                    var tasks = products.Select<Product, Task<SiteProduct>>(async product =>
                        await GetSiteProductAsync(new SiteProductQuery
                        {
                            ProductIds = new[] { product.LegacyId },
                            SiteId = query.SiteId
                        }, product));

                    // Task.WhenAll returns results in the order of the tasks, so siteProducts
                    // keeps the repository's product order.
                    var siteProducts = await Task.WhenAll(tasks);

                    result.AddRange(siteProducts);
                }

                // An empty result is returned but never cached, matching the other collection
                // readers.
                if (result.Count > 0)
                {
                    await _oeCore.CachemeAsync(query, result);
                }

                return result;
            });
        }

        public Task<SiteProduct> GetSiteProductAsync(SiteProductQuery query, Product useProduct = null)
        {
            // A null ProductIds makes the left side null, which is not equal to 1, so null, empty
            // and multi-id queries all throw here.
            if (query.ProductIds?.Length != 1)
            {
                throw new ArgumentException("Invalid site product", nameof(query.ProductIds));
            }

            if (query.SiteId <= 0)
            {
                throw new ArgumentException("Invalid site id", nameof(query.SiteId));
            }

            var productId = query.ProductIds[0];
            return _oeCore.FindmeAsync<SiteProduct>(query, false, true, null, async () =>
            {
                if (useProduct == null)
                {
                    // Reassigning the captured parameter means the loader uses either the caller's
                    // product or one loaded by GetProductAsync.
                    useProduct = await GetProductAsync(productId);
                }

                // This returns null both when no product was found (null?.LegacyId is null) and
                // when a supplied product does not match the requested id. That null is not cached
                // here.
                if (useProduct?.LegacyId != productId)
                {
                    return null;
                }

                // None of the nine lookups below is awaited when it starts, so they all run
                // concurrently and are joined by the WhenAll further down.
                var attributeValuesTask =
                    GetProductAttributeValuesAsync(new ProductAttributeValueQuery
                    {
                        ProductId = useProduct.LegacyId
                    });

                var categoriesTask =
                    _navigationService.GetSiteNavigationItemsAsync(
                        new OSiteNavigationItemQuery
                        {
                            SiteId = query.SiteId,
                            ProductId = useProduct.LegacyId
                        });


                var productMediaTask =
                    _storageService.GetProductMediaAsync(new ProductMediaQuery
                    {
                        ProductId = useProduct.LegacyId
                    });


                // new PricePurpose[1] is a one-element array holding the enum's default value, not
                // an empty filter.
                var productPriceTask =
                    _tierPriceService.GetTierPricesAsync(new TierPriceQuery
                    {
                        PricePurposes = new PricePurpose[1],
                        ProductId = useProduct.LegacyId
                    });


                var productRoutesTask =
                    _siteRouteService.GetSiteRoutesAsync(new SiteRouteQuery
                    {
                        SiteId = query.SiteId,
                        ProductId = useProduct.LegacyId
                    });


                // Stock and variant lookups are scoped by the product's own AccountId, not by
                // anything on the incoming query.
                var productStockLevelTask =
                    _productStockService.GetProductStockLevelsAsync(new ProductStockQuery
                    {
                        ProductId = useProduct.LegacyId,
                        AccountId = useProduct.AccountId
                    });


                var productTagsTask = _tagService.GetProductTagsAsync(new ProductTagQuery
                {
                    ProductId = useProduct.LegacyId
                });


                // End products skip the variant service and get an already completed empty
                // collection, so the WhenAll below still has nine tasks to join.
                var productVariantsTask =
                    useProduct.IsEndProduct
                        ? Task.FromResult(new ProductVariantCollection())
                        : _productVariantService.GetProductVariantsAsync(new ProductVariantQuery
                        {
                            ProductId = useProduct.LegacyId,
                            AccountId = useProduct.AccountId
                        });

                var productPerformanceTask =
                    _productPerformanceService.GetProductPerformancesAsync(new SiteProductQuery
                    {
                        ProductIds = new[] { useProduct.LegacyId },
                        SiteId = query.SiteId
                    });

                // Awaiting all tasks first means each .Result below reads a finished task without
                // blocking. If any lookup fails, WhenAll throws and nothing is cached.
                await Task.WhenAll(attributeValuesTask, categoriesTask, productMediaTask, productPriceTask,
                    productRoutesTask, productStockLevelTask, productTagsTask, productVariantsTask, productPerformanceTask);

                var returnResult = new SiteProduct
                {
                    Product = useProduct,
                    AttributeValues = attributeValuesTask.Result,
                    Categories = categoriesTask.Result,
                    Media = productMediaTask.Result,
                    Prices = productPriceTask.Result,
                    Routes = productRoutesTask.Result,
                    StockLevels = productStockLevelTask.Result,
                    Tags = productTagsTask.Result,
                    Variants = productVariantsTask.Result,
                    Performance = productPerformanceTask.Result.FirstOrDefault()
                };

                // Unlike the collection readers, the assembled SiteProduct is cached whatever its
                // parts contain.
                await _oeCore.CachemeAsync(query, returnResult);

                return returnResult;
            });
        }


        public Task<Product> GetProductAsync(long productId)
        {
            return _oeCore.FindmeAsync<Product>(productId, false, true, null, async () =>
            {
                var data = await _repository.GetProductsAsync(new ProductQuery
                {
                    ProductIds = new[] { productId }
                }).ConfigureAwait(false);

                // Zero matches and duplicate matches for the id both yield null, which is not
                // cached.
                if (data.Count != 1)
                {
                    return null;
                }

                // This is the only CachemeAsync call here that passes the two extra arguments; the
                // other calls use the two-argument form.
                await _oeCore.CachemeAsync(productId, data[0], 3, 86400)
                    .ConfigureAwait(false);

                return data[0];
            });
        }

        public Task<ProductCollection> GetProductsAsync(ProductQuery query)
        {
            return _oeCore.FindmeAsync<ProductCollection>(query, false, true, null, async () =>
            {
                // This is the same repository call that GetSiteProductsAsync makes, and both store
                // their list under a ProductQuery key.
                var data = await _repository.GetProductsAsync(query).ConfigureAwait(false);

                // Save caching for products but only if there is results
                if (data.Count > 0)
                {
                    await _oeCore.CachemeAsync(query, data)
                        .ConfigureAwait(false);
                }

                return data;
            });
        }

        /// <summary>
        /// Get recommended products from the recommendation engine
        /// </summary>
        public async Task<ProductCollection> GetRecommendedProductsAsync(ProductQuery query)
        {
            // Products are returned as the engine supplies them, with no enrichment and no page
            // size clamping.
            return await _recommendationEngine.GetRecommendedProductsAsync(query);
        }

        /// <summary>
        /// Get recommended SiteProducts
        /// Uses the recommendation engine and returns enriched SiteProduct objects
        /// </summary>
        public async Task<SiteProductCollection> GetRecommendedSiteProductsAsync(SiteProductQuery query)
        {
            // The caller's query object is changed in place. For example, 0 becomes 20, 250
            // becomes 100, and 50 stays 50.
            if (query.PageSize <= 0) query.PageSize = 20;
            if (query.PageSize > 100) query.PageSize = 100;
            
            // First get recommended products
            var recommendedProducts = await _recommendationEngine.GetRecommendedProductsAsync(query);
            
            // An empty recommendation set returns early, so GetSiteProductsAsync is never called
            // with an empty id list.
            if (recommendedProducts.Count == 0)
            {
                return new SiteProductCollection();
            }
            
            // Then enrich them to SiteProduct format
            var siteProductQuery = new SiteProductQuery
            {
                SiteId = query.SiteId,
                ProductIds = recommendedProducts.Select(p => p.LegacyId).ToArray(),
                CustomerId = query.CustomerId,
                ViewedByUserId = query.ViewedByUserId,
                LanguageId = query.LanguageId,
                AccountId = query.AccountId
            };
            
            // Keep the engine's ranking: the store returns them in its own order
            var ranked = new SiteProductCollection();
            // OrderBy is stable and sorts by each product's position in the engine's id array. If
            // the engine returns ids [7,3,9] and the store yields 3,9,7, the keys are 1,2,0, so
            // the order becomes 7,3,9. An entry with a null Product or an unknown id gets -1 and
            // sorts first.
            ranked.AddRange((await GetSiteProductsAsync(siteProductQuery))
                .OrderBy(p => Array.IndexOf(siteProductQuery.ProductIds, p.Product?.LegacyId ?? 0)));
            return ranked;
        }

        public Task<ProductAttributeValueCollection> GetProductAttributeValuesAsync(ProductAttributeValueQuery query)
        {
            return _oeCore.FindmeAsync<ProductAttributeValueCollection>(query, false, true, null, async () =>
            {
                // Attribute values read here are the same ones GetSiteProductAsync gathers for
                // each product through this method.
                var data = await _repository.GetProductAttributeValuesAsync(query).ConfigureAwait(false);

                // Save caching for ProductAttributeValues but only if there is results
                if (data.Count > 0)
                {
                    await _oeCore.CachemeAsync(query, data)
                        .ConfigureAwait(false);
                }

                return data;
            });
        }

        public Task<ProductVariantCollection> GetProductVariantsAsync(ProductVariantQuery productVariantQuery)
        {
            return _oeCore.FindmeAsync<ProductVariantCollection>(productVariantQuery, false, true, null, async () =>
            {
                // This reads variants from the repository. GetSiteProductAsync gets them from
                // ProductVariantService instead, so the two paths do not share cache entries.
                var data = await _repository.GetProductVariantsAsync(productVariantQuery).ConfigureAwait(false);

                // Save caching for ProductVariants but only if there is results
                if (data.Count > 0)
                {
                    // Empty variant results are not cached, so a product with no variants goes
                    // back to the repository on each call.
                    await _oeCore.CachemeAsync(productVariantQuery, data)
                        .ConfigureAwait(false);
                }

                return data;
            });
        }
    }
}
