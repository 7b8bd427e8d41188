/*
 * Registers merchant accounts with the data sync framework. The constructor hands the logger,
 * population service, repository and cascade update service to the base strategy. This class adds
 * only four constant overrides, so the strategy name, entity type, collection name and priority
 * value are the same for every instance.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Accounts;
using TorroZo.Data.Repositories.Restme;
using TorroZo.Services.DataSync.Core;
using TorroZo.Services.Restme;

namespace TorroZo.Services.Accounts.Strategies;

public class MerchantAccountDataSyncStrategy : BaseDataSyncStrategy<MerchantAccount> {
    public MerchantAccountDataSyncStrategy(ILogger<MerchantAccountDataSyncStrategy> logger,
        DataPopulationService dataPopulationService, DataPopulationRepository repository, CascadeUpdateService cascadeUpdateService)
        : base(logger, dataPopulationService, repository, cascadeUpdateService) {
    }

    public override string StrategyName => "MerchantAccountDataSync";
    public override string EntityType => "MerchantAccount";
    public override string CollectionName => "merchantAccounts";
    public override int Priority => 15;
}
