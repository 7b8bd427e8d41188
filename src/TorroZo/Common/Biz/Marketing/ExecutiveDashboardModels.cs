/*
 * Result shapes for an executive marketing dashboard and for a revenue attribution report. The
 * dashboard carries totals and ratios for one period, with breakdowns by campaign and by channel.
 * The attribution response splits total revenue by campaign, by channel and by touchpoint type
 * under a named model. Money amounts and ratios use decimal, counts use int, and campaign ids are
 * plain strings. Only the attribution report has a request type, and that request carries just the
 * model name.
 */
namespace TorroZo.Common.Biz.Marketing;

public class TopCampaignMetric
{
    public string CampaignId { get; set; } = string.Empty;
    public string CampaignName { get; set; } = string.Empty;
    public decimal Revenue { get; set; }
    public decimal ROI { get; set; }
    public int Conversions { get; set; }
}

public class ChannelPerformance
{
    public string Channel { get; set; } = string.Empty;
    public decimal Revenue { get; set; }
    public decimal Spend { get; set; }
    /// <summary>
    /// Each channel carries Spend next to Revenue and ROI, so the three figures can be read
    /// together; TopCampaignMetric has no spend field.
    /// </summary>
    public decimal ROI { get; set; }
    public int Conversions { get; set; }
}

public class CampaignAttribution
{
    public string CampaignId { get; set; } = string.Empty;
    public string CampaignName { get; set; } = string.Empty;
    public decimal AttributedRevenue { get; set; }
    public decimal AttributionPercentage { get; set; }
    public int Conversions { get; set; }
}

public class ChannelAttribution
{
    public string Channel { get; set; } = string.Empty;
    public decimal AttributedRevenue { get; set; }
    public decimal AttributionPercentage { get; set; }
}

public class TouchpointAttribution
{
    /// <summary>
    /// A free-text type name, with the number of touchpoints of that type and the revenue given to
    /// them.
    /// </summary>
    public string TouchpointType { get; set; } = string.Empty;
    public int TouchpointCount { get; set; }
    public decimal AttributedRevenue { get; set; }
}

public class ExecutiveDashboardResponse
{
    public decimal TotalRevenue { get; set; }
    public decimal MarketingSpend { get; set; }
    public decimal ROI { get; set; }
    public int TotalCampaigns { get; set; }
    public int ActiveCampaigns { get; set; }
    public int TotalLeads { get; set; }
    public int ConvertedLeads { get; set; }
    /// <summary>
    /// A decimal like the other ratios here, placed next to the TotalLeads and ConvertedLeads
    /// counts.
    /// </summary>
    public decimal ConversionRate { get; set; }
    public decimal AverageOrderValue { get; set; }
    public decimal CustomerAcquisitionCost { get; set; }
    public decimal CustomerLifetimeValue { get; set; }
    public List<TopCampaignMetric> TopPerformingCampaigns { get; set; } = new();
    public List<ChannelPerformance> ChannelPerformance { get; set; } = new();
    /// <summary>
    /// PeriodStart and PeriodEnd have no Utc suffix, unlike the timestamps elsewhere in this
    /// folder.
    /// </summary>
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
}

public class RevenueAttributionRequest
{
    /// <summary>
    /// Free text rather than an enum; nothing in this type limits which names are accepted.
    /// </summary>
    public string? AttributionModel { get; set; }
}

public class RevenueAttributionResponse
{
    public decimal TotalRevenue { get; set; }
    public string AttributionModel { get; set; } = string.Empty;
    public List<CampaignAttribution> CampaignAttributions { get; set; } = new();
    public List<ChannelAttribution> ChannelAttributions { get; set; } = new();
    public List<TouchpointAttribution> TouchpointAttributions { get; set; } = new();
}
