/*
 * Builds executive dashboard and revenue attribution responses from figures fixed in the code;
 * neither method reads any data for merchantId, and the class keeps no state. Only the reporting
 * period and the attribution model name come from the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using TorroZo.Common.Biz.Marketing;

namespace TorroZo.Services.Biz.Marketing;

/// <summary>
/// Service for executive dashboard metrics and revenue attribution.
/// </summary>
public class ExecutiveDashboardService : IOEliteService
{
    /// <summary>
    /// Get executive dashboard overview.
    /// </summary>
    public async Task<ExecutiveDashboardResponse> GetDashboardAsync(
        DbObjectId merchantId,
        DateTime? startDate,
        DateTime? endDate)
    {
        // Awaiting a completed task keeps the async signature without any I/O.
        await Task.CompletedTask;

        // The totals agree with one another. ROI 4.0 is (125000 − 25000) / 25000, ConversionRate
        // 0.30 is 375 / 1250, AverageOrderValue 333.33 is 125000 / 375, and
        // CustomerAcquisitionCost 66.67 is 25000 / 375.
        var response = new ExecutiveDashboardResponse
        {
            TotalRevenue = 125000m,
            MarketingSpend = 25000m,
            ROI = 4.0m,
            TotalCampaigns = 15,
            ActiveCampaigns = 8,
            TotalLeads = 1250,
            ConvertedLeads = 375,
            ConversionRate = 0.30m,
            AverageOrderValue = 333.33m,
            CustomerAcquisitionCost = 66.67m,
            CustomerLifetimeValue = 1500m,
            TopPerformingCampaigns = new List<TopCampaignMetric>
            {
                new()
                {
                    CampaignId = "1",
                    CampaignName = "Summer Sale",
                    Revenue = 50000m,
                    ROI = 5.0m,
                    Conversions = 150
                }
            },
            ChannelPerformance = new List<ChannelPerformance>
            {
                new()
                {
                    // The channel ROI uses the same net formula: (40000 − 5000) / 5000 = 7.0.
                    Channel = "Email",
                    Revenue = 40000m,
                    Spend = 5000m,
                    ROI = 7.0m,
                    Conversions = 120
                }
            },
            PeriodStart = startDate ?? DateTime.UtcNow.AddDays(-30),
            PeriodEnd = endDate ?? DateTime.UtcNow
        };

        // When dates are omitted, the period runs from 30 days before now to now in UTC, from two
        // separate UtcNow reads.
        return response;
    }

    /// <summary>
    /// Get revenue attribution analysis.
    /// </summary>
    public async Task<RevenueAttributionResponse> GetRevenueAttributionAsync(
        DbObjectId merchantId,
        RevenueAttributionRequest request)
    {
        await Task.CompletedTask;

        // AttributionModel falls back to "last-touch" when the request gives none. The model name
        // does not change any figure.
        var response = new RevenueAttributionResponse
        {
            TotalRevenue = 125000m,
            AttributionModel = request.AttributionModel ?? "last-touch",
            CampaignAttributions = new List<CampaignAttribution>
            {
                new()
                {
                    // Percentages are shares of the 125000 total: 50000 is 40 percent, and the
                    // Email channel's 40000 is 32 percent.
                    CampaignId = "1",
                    CampaignName = "Summer Sale",
                    AttributedRevenue = 50000m,
                    AttributionPercentage = 40,
                    Conversions = 150
                }
            },
            ChannelAttributions = new List<ChannelAttribution>
            {
                new()
                {
                    Channel = "Email",
                    AttributedRevenue = 40000m,
                    AttributionPercentage = 32
                }
            },
            TouchpointAttributions = new List<TouchpointAttribution>
            {
                new()
                {
                    TouchpointType = "Email Click",
                    TouchpointCount = 450,
                    AttributedRevenue = 40000m
                }
            }
        };

        return response;
    }
}
