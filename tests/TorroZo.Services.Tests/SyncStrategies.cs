/*
 * Four order sync strategies, each a thin subclass of a different BaseDataSyncStrategy: the
 * DataSync, DataSync.Core and Platform.DataSync bases, two of them also typed on DbCentre. Every
 * constructor hands its logger, population service, repository and cascade service straight to its
 * base. Each class adds only three string overrides, naming the strategy, the entity type and the
 * collection, so all sync behaviour comes from the bases.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Data.Platform.Restme;
using TorroZo.Data.Repositories;
using TorroZo.Data.Repositories.Restme;

namespace TorroZo.Services.Tests;

// One order strategy per data-sync family: each only names its entity, as the program's strategies do.

public class OrderSync(ILogger<OrderSync> logger, TorroZo.Services.Restme.DataPopulationService population, DataPopulationRepository repository,
    TorroZo.Services.DataSync.CascadeUpdateService cascade) : TorroZo.Services.DataSync.BaseDataSyncStrategy<SyncOrder>(logger, population, repository, cascade)
{
    public override string StrategyName => "orders";
    /// <summary>
    /// nameof yields "SyncOrder", so the entity type string follows any rename of the class.
    /// </summary>
    public override string EntityType => nameof(SyncOrder);
    public override string CollectionName => "sync_orders";
}

/// <summary>
/// Unlike OrderSync, its population, repository and cascade services are the DbCentre-typed generic
/// ones, matching the base's second type argument.
/// </summary>
public class GenericOrderSync(ILogger<GenericOrderSync> logger, TorroZo.Services.DataSync.DataPopulationService<DbCentre> population,
    DataPopulationRepository<DbCentre> repository, TorroZo.Services.DataSync.CascadeUpdateService<DbCentre> cascade)
    : TorroZo.Services.DataSync.BaseDataSyncStrategy<SyncOrder, DbCentre>(logger, population, repository, cascade)
{
    public override string StrategyName => "orders";
    public override string EntityType => nameof(SyncOrder);
    public override string CollectionName => "sync_orders";
}

public class LegacyOrderSync(ILogger<LegacyOrderSync> logger, TorroZo.Services.Restme.DataPopulationService population, DataPopulationRepository repository,
    TorroZo.Services.DataSync.Core.CascadeUpdateService cascade) : TorroZo.Services.DataSync.Core.BaseDataSyncStrategy<SyncLegacyOrder>(logger, population, repository, cascade)
{
    /// <summary>
    /// The only strategy here with its own name and collection; the other three share "orders" and
    /// "sync_orders".
    /// </summary>
    public override string StrategyName => "legacy orders";
    public override string EntityType => nameof(SyncLegacyOrder);
    public override string CollectionName => "sync_legacy_orders";
}

public class PlatformOrderSync(ILogger<PlatformOrderSync> logger, TorroZo.Services.Platform.Restme.DataPopulationService<DbCentre> population,
    DataPopulationRepository<DbCentre> repository, TorroZo.Services.Platform.DataSync.CascadeUpdateService<DbCentre> cascade)
    : TorroZo.Services.Platform.DataSync.BaseDataSyncStrategy<SyncOrder, DbCentre>(logger, population, repository, cascade)
{
    public override string StrategyName => "orders";
    public override string EntityType => nameof(SyncOrder);
    public override string CollectionName => "sync_orders";
}
