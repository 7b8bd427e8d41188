/*
 * Stores one record of a campaign's measured results for one merchant and one period. It holds raw
 * counts, money amounts, derived rates, and breakdowns as JSON strings, and no field in this type
 * is computed from another.
 */
using TorroZo.Data;

namespace TorroZo.Common.Biz.Marketing;

/// <summary>
/// The measured results of a campaign over one period: counts, money and rates (rates as percentages)
/// </summary>
[DbCollection("biz_marketing_campaign_analytics")]
public class CampaignAnalytics : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId CampaignId { get; set; }
    public DateTime PeriodStartUtc { get; set; }
    public DateTime PeriodEndUtc { get; set; }

    public int EmailsSent { get; set; }
    public int EmailsDelivered { get; set; }
    public int EmailsBounced { get; set; }
    public int EmailsOpened { get; set; }
    public int UniqueOpens { get; set; }
    public int EmailsClicked { get; set; }
    public int UniqueClicks { get; set; }
    public int Unsubscribes { get; set; }
    public int SpamComplaints { get; set; }
    public int TotalEngagements { get; set; }
    public int UniqueEngagements { get; set; }
    public int Conversions { get; set; }
    public int UniqueConversions { get; set; }
    public int OrdersGenerated { get; set; }

    /// <summary>
    /// The money fields carry no currency of their own; ConversionCurrencyCode is the only currency
    /// field, and it is nullable.
    /// </summary>
    public decimal ConversionValue { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal AverageOrderValue { get; set; }
    public decimal CampaignCost { get; set; }
    public decimal ROI { get; set; }
    /// <summary>
    /// The rates are stored values and are not recomputed from the counts above, so they stay as
    /// written even if a count is later changed.
    /// </summary>
    public decimal DeliveryRate { get; set; }
    public decimal OpenRate { get; set; }
    public decimal ClickRate { get; set; }
    public decimal ClickToOpenRate { get; set; }
    public decimal ConversionRate { get; set; }
    public decimal BounceRate { get; set; }
    public decimal UnsubscribeRate { get; set; }

    public string? ConversionCurrencyCode { get; set; }
    public string? DeviceBreakdownJson { get; set; }
    public string? EmailClientBreakdownJson { get; set; }
    public string? GeographicBreakdownJson { get; set; }
}
