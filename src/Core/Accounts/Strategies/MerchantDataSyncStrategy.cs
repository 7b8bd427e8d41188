/*
 * Configures the shared data-sync base for Merchant records by supplying only identifiers: the
 * strategy name, the entity type, the core_merchants collection and priority 15. All sync
 * behaviour comes from BaseDataSyncStrategy and the services passed through the constructor.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Core.Accounts;
using TorroZo.Services.DataSync;
using TorroZo.Services.Restme;
using TorroZo.Data.Repositories.Restme;

namespace TorroZo.Services.Core.Accounts.Strategies;

public class MerchantDataSyncStrategy : BaseDataSyncStrategy<Merchant>
{
    public MerchantDataSyncStrategy(
        ILogger<MerchantDataSyncStrategy> logger,
        DataPopulationService dataPopulationService,
        DataPopulationRepository repository,
        CascadeUpdateService cascadeUpdateService)
        : base(logger, dataPopulationService, repository, cascadeUpdateService)
    {
    }

    public override string StrategyName => "MerchantDataSync";
    public override string EntityType => "Merchant";
    public override string CollectionName => "core_merchants";
    public override int Priority => 15;
}
