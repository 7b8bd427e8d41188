/*
 * Configures the generic BaseDataSyncStrategy for products with a strategy name, an entity type
 * name, the collection name and a priority; all sync behaviour comes from the base class.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Biz.Products;
using TorroZo.Data.Repositories.Restme;
using TorroZo.Services.DataSync;
using TorroZo.Services.Restme;

namespace TorroZo.Services.Biz.Products.Strategies;

/// <summary>
/// Data sync strategy for product entities
/// Uses the generic BaseDataSyncStrategy with Product-specific configuration
/// </summary>
public class ProductDataSyncStrategy(
    ILogger<ProductDataSyncStrategy> logger,
    DataPopulationService dataPopulationService,
    DataPopulationRepository repository,
    CascadeUpdateService? cascadeUpdateService)
    : BaseDataSyncStrategy<Product>(logger, dataPopulationService, repository, cascadeUpdateService)
{
    public override string StrategyName => "ProductDataSync";

    /// <summary>
    /// nameof yields "Product", so renaming the Product class changes this value.
    /// </summary>
    public override string EntityType => nameof(Product);
    
    public override string CollectionName => "biz_products";
    
    public override int Priority => 10;
}
