/*
 * Stores a customer's subscription to a merchant's product as one database document. Its fields
 * are grouped into billing terms, trial, the current period, cancellation, pause and payment
 * failures. Amounts sit beside a CurrencyCode string, not a Currency object as in SalesOrder.
 * Nothing here advances periods or changes Status; the fields only record what other code decides.
 */
using TorroZo.Data;

namespace TorroZo.Common.Biz.Subscriptions;

/// <summary>
/// A customer's recurring subscription to a merchant's product: its billing periods, trial, cancellation, pause and
/// payment state
/// </summary>
[DbCollection("biz_subscriptions")]
public class Subscription : BaseEntity
{
    public string SubscriptionNumber { get; set; } = string.Empty;
    public SubscriptionStatus Status { get; set; }
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId CustomerId { get; set; }
    public DbObjectId ProductId { get; set; }
    public DbObjectId? OriginatingOrderId { get; set; }

    public BillingCyclePeriod BillingPeriod { get; set; }
    public int BillingInterval { get; set; }
    public string CurrencyCode { get; set; } = string.Empty;
    public decimal RecurringAmount { get; set; }
    /// <summary>
    /// RecurringAmount and RegularRecurringAmount are separate fields, so the amount charged can
    /// differ from the regular amount.
    /// </summary>
    public decimal RegularRecurringAmount { get; set; }
    public SubscriptionBillingType BillingType { get; set; }
    public bool AutoRenew { get; set; }

    public bool HasTrialPeriod { get; set; }
    /// <summary>
    /// The trial details are nullable, so a subscription without a trial can leave them unset.
    /// </summary>
    public int? TrialPeriodDays { get; set; }
    public DateTime? TrialStartUtc { get; set; }
    public DateTime? TrialEndUtc { get; set; }

    /// <summary>
    /// The period bounds are non-nullable and stay DateTime.MinValue until assigned, whereas
    /// NextBillingDateUtc can be null.
    /// </summary>
    public DateTime CurrentPeriodStartUtc { get; set; }
    public DateTime CurrentPeriodEndUtc { get; set; }
    public DateTime? NextBillingDateUtc { get; set; }
    public int TotalBillingCyclesCompleted { get; set; }
    public string? Notes { get; set; }

    public DateTime? CancellationRequestedOnUtc { get; set; }
    /// <summary>
    /// Nullable, so a subscription with no cancellation can leave this unset rather than defaulting
    /// to Immediate, the enum's first value.
    /// </summary>
    public SubscriptionCancellationType? CancellationType { get; set; }
    public string? CancellationReason { get; set; }
    public DateTime? ScheduledCancellationDateUtc { get; set; }
    public DateTime? CancelledOnUtc { get; set; }

    public DateTime? PausedOnUtc { get; set; }
    public DateTime? PausedUntilUtc { get; set; }
    public string? PauseReason { get; set; }

    public DbObjectId? PaymentSolutionId { get; set; }
    public string? PaymentMethodToken { get; set; }
    /// <summary>
    /// A running count of failed payments, kept alongside the time and message of the most recent
    /// failure.
    /// </summary>
    public int FailedPaymentAttempts { get; set; }
    public DateTime? LastFailedPaymentAttemptUtc { get; set; }
    public string? LastPaymentErrorMessage { get; set; }
}
