/*
 * Configures the shared sync base class for products by supplying its strategy name, entity type,
 * collection name and priority, while the base class does the sync work.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Products;
using TorroZo.Data.Repositories.Restme;
using TorroZo.Services.DataSync.Core;
using TorroZo.Services.Restme;

namespace TorroZo.Services.Products.Strategies;

public class ProductDataSyncStrategy : BaseDataSyncStrategy<Product>
{
    /// <summary>
    /// All four dependencies go straight to the base constructor; none is kept here.
    /// </summary>
    public ProductDataSyncStrategy(
        ILogger<ProductDataSyncStrategy> logger,
        DataPopulationService dataPopulationService,
        DataPopulationRepository repository,
        CascadeUpdateService cascadeUpdateService)
        : base(logger, dataPopulationService, repository, cascadeUpdateService)
    {
    }

    public override string StrategyName => "ProductDataSync";
    public override string EntityType => "Product";
    public override string CollectionName => "products";
    /// <summary>
    /// The base class reads this value; nothing in this class uses it.
    /// </summary>
    public override int Priority => 10;
}
