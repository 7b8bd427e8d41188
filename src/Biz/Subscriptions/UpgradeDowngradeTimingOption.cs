namespace TorroZo.Services.Biz.Subscriptions;

/// <summary>
/// Specifies when a subscription upgrade or downgrade should take effect
/// </summary>
public enum UpgradeDowngradeTimingOption
{
    /// <summary>
    /// Change takes effect immediately
    /// </summary>
    Immediate = 1,
    
    /// <summary>
    /// Change takes effect at the end of current billing period
    /// </summary>
    EndOfPeriod = 2,
    
    /// <summary>
    /// Change takes effect on a specific scheduled date
    /// </summary>
    Scheduled = 3
}
