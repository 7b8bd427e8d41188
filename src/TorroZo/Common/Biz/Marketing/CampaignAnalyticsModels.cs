/*
 * Request and response shapes for campaign analytics. The detail response mirrors every stored
 * CampaignAnalytics field with string ids and timestamps, while the summary keeps the headline
 * counts and rates and adds the campaign name. The comparison, time-series and merchant-overview
 * responses group summaries, data points or aggregate totals over a period.
 */
namespace TorroZo.Common.Biz.Marketing;

/// <summary>
/// Has no members, so a time-series data point carries no values.
/// </summary>
public class AnalyticsTimeSeriesDataPoint
{
}

public class CampaignPerformanceComparisonRequest
{
    /// <summary>
    /// The ids arrive as strings and default to an empty collection, so an omitted list is empty
    /// rather than null.
    /// </summary>
    public IEnumerable<string> CampaignIds { get; set; } = [];
    /// <summary>
    /// The bounds are nullable, but the response's comparison period fields are plain DateTime and
    /// so always hold some date, whether a default one or a chosen one.
    /// </summary>
    public DateTime? StartDateUtc { get; set; }
    public DateTime? EndDateUtc { get; set; }
}

/// <summary>
/// Drops the bounce, spam and raw open and click totals, the cost and the breakdowns, and adds
/// CampaignName, which CampaignAnalytics does not store.
/// </summary>
public class CampaignAnalyticsSummaryResponse
{
    public string CampaignId { get; set; } = string.Empty;
    public string CampaignName { get; set; } = string.Empty;
    public int EmailsSent { get; set; }
    public int EmailsDelivered { get; set; }
    public int UniqueOpens { get; set; }
    public int UniqueClicks { get; set; }
    public int Unsubscribes { get; set; }
    public int Conversions { get; set; }
    public decimal DeliveryRate { get; set; }
    public decimal OpenRate { get; set; }
    public decimal ClickRate { get; set; }
    public decimal ClickToOpenRate { get; set; }
    public decimal ConversionRate { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal AverageOrderValue { get; set; }
    public decimal ROI { get; set; }
    public DateTime PeriodStartUtc { get; set; }
    public DateTime PeriodEndUtc { get; set; }
}

/// <summary>
/// A field-for-field copy of CampaignAnalytics with the ids as strings, plus the record's creation
/// and update times.
/// </summary>
public class CampaignAnalyticsDetailResponse
{
    public string Id { get; set; } = string.Empty;
    public string CampaignId { get; set; } = string.Empty;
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
    public decimal ConversionValue { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal AverageOrderValue { get; set; }
    public decimal CampaignCost { get; set; }
    public decimal ROI { get; set; }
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
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? UpdatedOnUtc { get; set; }
}

public class CampaignPerformanceComparisonResponse
{
    public List<CampaignAnalyticsSummaryResponse> Campaigns { get; set; } = new();
    public DateTime ComparisonPeriodStart { get; set; }
    public DateTime ComparisonPeriodEnd { get; set; }
}

public class CampaignTimeSeriesAnalyticsResponse
{
    public string CampaignId { get; set; } = string.Empty;
    public string CampaignName { get; set; } = string.Empty;
    /// <summary>
    /// Free text, with no fixed set of values declared here.
    /// </summary>
    public string Granularity { get; set; } = string.Empty;
    public List<AnalyticsTimeSeriesDataPoint> DataPoints { get; set; } = new();
    public DateTime PeriodStartUtc { get; set; }
    public DateTime PeriodEndUtc { get; set; }
}

/// <summary>
/// ActiveCampaigns is counted apart from TotalCampaigns, and the averages are stored values that
/// this type does not compute.
/// </summary>
public class MerchantAnalyticsOverviewResponse
{
    public int TotalCampaigns { get; set; }
    public int ActiveCampaigns { get; set; }
    public int TotalEmailsSent { get; set; }
    public int TotalConversions { get; set; }
    public decimal TotalRevenue { get; set; }
    public decimal AverageOpenRate { get; set; }
    public decimal AverageClickRate { get; set; }
    public decimal AverageConversionRate { get; set; }
    public decimal AverageROI { get; set; }
    public DateTime PeriodStartUtc { get; set; }
    public DateTime PeriodEndUtc { get; set; }
}
