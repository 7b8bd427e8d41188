/*
 * Declares the enums for subscription status, billing period, billing type, cancellation, plan
 * changes and proration, plus a per-merchant count of subscriptions by status.
 */
namespace TorroZo.Common.Biz.Subscriptions;

public enum SubscriptionStatus
{
    Pending,
    Trial,
    Active,
    PastDue,
    Paused,
    CancellationPending,
    Cancelled
}

public enum BillingCyclePeriod
{
    Days,
    Weeks,
    Months,
    Years
}

public enum SubscriptionBillingType
{
    /// <summary>
    /// InAdvance is the only member, so a default SubscriptionBillingType is always InAdvance.
    /// </summary>
    InAdvance
}

public enum SubscriptionCancellationType
{
    Immediate,
    EndOfPeriod,
    Scheduled
}

public enum SubscriptionChangeType
{
    Upgrade,
    Downgrade
}

public enum SubscriptionChangeEffectiveDate
{
    Immediate,
    EndOfPeriod
}

public enum SubscriptionChangeStatus
{
    Pending,
    Applied,
    Cancelled,
    Failed
}

public enum ProrationDirection
{
    Charge,
    Credit,
    NoImpact
}

/// <summary>How many subscriptions a merchant has, in all and in each status (statuses with none are left out)</summary>
public class SubscriptionStatistics
{
    public long TotalCount { get; set; }
    /// <summary>
    /// Starts as an empty dictionary rather than null, so it can be read without a null check.
    /// </summary>
    public Dictionary<SubscriptionStatus, long> CountByStatus { get; set; } = new();
}
