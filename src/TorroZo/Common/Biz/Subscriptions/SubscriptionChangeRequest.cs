using TorroZo.Data;

namespace TorroZo.Common.Biz.Subscriptions;

/// <summary>
/// A request to move a subscription to another product and recurring amount (upgrade or downgrade), now or at a
/// scheduled date, with the proration worked out for it
/// </summary>
[DbCollection("biz_subscription_change_requests")]
public class SubscriptionChangeRequest : BaseEntity
{
    public DbObjectId SubscriptionId { get; set; }
    public DbObjectId OwnerMerchantId { get; set; }
    public SubscriptionChangeType ChangeType { get; set; }
    public DbObjectId CurrentProductId { get; set; }
    public DbObjectId NewProductId { get; set; }
    public decimal CurrentRecurringAmount { get; set; }
    public decimal NewRecurringAmount { get; set; }
    public SubscriptionChangeEffectiveDate EffectiveDate { get; set; }
    public DateTime? ScheduledEffectiveDateUtc { get; set; }
    public decimal? ProrationAmount { get; set; }
    public bool RequiresProration { get; set; }
    public ProrationDirection ProrationDirection { get; set; }
    public string ProrationCalculationDetails { get; set; } = string.Empty;
    public SubscriptionChangeStatus Status { get; set; }
    public string? Reason { get; set; }
    public DateTime RequestedOnUtc { get; set; }
    public DateTime? CompletedOnUtc { get; set; }
    public DateTime? AppliedAtUtc { get; set; }
}
