namespace TorroZo.Data.Repositories.Biz.Subscriptions;

/// <summary>
/// Subscription billing records: injected into SubscriptionService, which calls nothing on it yet, so it has no methods
/// </summary>
public class SubscriptionBillingRecordRepository
{
    private readonly DbCentre _dbCentre;

    public SubscriptionBillingRecordRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }
}
