/*
 * Returns report responses built entirely in memory from the request and the current time, without
 * reading merchant data. Exports get a new id, a download path containing that id, a file name
 * made from report type, date and format, and an expiry 24 hours ahead. Scheduled-report creation
 * echoes the request as active, and listing and custom reports return fixed content.
 */
#nullable enable
using TorroZo.Common.Biz.Marketing;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace TorroZo.Services.Biz.Marketing;

public class ReportingService : IOEliteService
{
    /// <summary>
    /// Example: ReportType "campaign" with Format "csv" gives a file name of the form
    /// campaign_report_yyyyMMdd.csv using today's UTC date. The same new id appears in both
    /// ReportId and DownloadUrl.
    /// </summary>
    public async Task<ExportReportResponse> ExportReportAsync(DbObjectId merchantId, ExportReportRequest request)
    {
        await Task.CompletedTask;
        var reportId = DbObjectId.NewId().ToString();

        return new ExportReportResponse
        {
            ReportId = reportId,
            DownloadUrl = $"/api/reports/download/{reportId}",
            FileName = $"{request.ReportType}_report_{DateTime.UtcNow:yyyyMMdd}.{request.Format}",
            Format = request.Format,
            FileSizeBytes = 1024000,
            ExpiresUtc = DateTime.UtcNow.AddHours(24)
        };
    }

    /// <summary>
    /// NextRunUtc is always one day after the call, whatever the request's Schedule string holds.
    /// </summary>
    public async Task<ScheduledReportResponse> CreateScheduledReportAsync(DbObjectId merchantId, CreateScheduledReportRequest request)
    {
        await Task.CompletedTask;

        return new ScheduledReportResponse
        {
            Id = DbObjectId.NewId().ToString(),
            ReportName = request.ReportName,
            ReportType = request.ReportType,
            Format = request.Format,
            Schedule = request.Schedule,
            Recipients = request.Recipients,
            IsActive = true,
            NextRunUtc = DateTime.UtcNow.AddDays(1),
            CreatedOnUtc = DateTime.UtcNow
        };
    }

    /// <summary>
    /// Returns the same single report whatever the filters are; only Page and PageSize come from
    /// the request.
    /// </summary>
    public async Task<PagedScheduledReportsResult> ListScheduledReportsAsync(
        DbObjectId merchantId,
        ListScheduledReportsRequest request)
    {
        await Task.CompletedTask;

        return new PagedScheduledReportsResult
        {
            Items = new List<ScheduledReportResponse>
            {
                new ScheduledReportResponse
                {
                    Id = "1",
                    ReportName = "Weekly Campaign Report",
                    ReportType = "campaign",
                    Format = "csv",
                    Schedule = "0 9 * * MON",
                    Recipients = new List<string> { "marketing@example.com" },
                    IsActive = true,
                    CreatedOnUtc = DateTime.UtcNow.AddDays(-30)
                }
            },
            TotalCount = 1,
            Page = request.Page,
            PageSize = request.PageSize
        };
    }

    /// <summary>
    /// Columns list the metrics first and then the dimensions, in request order; for example,
    /// metrics revenue and dimensions campaign give revenue, campaign. Concat throws if either list
    /// is null. Rows always hold one fixed row.
    /// </summary>
    public async Task<CustomReportResponse> GenerateCustomReportAsync(
        DbObjectId merchantId,
        CustomReportRequest request)
    {
        await Task.CompletedTask;

        return new CustomReportResponse
        {
            ReportName = request.ReportName,
            Columns = request.Metrics.Concat(request.Dimensions).ToList(),
            Rows = new List<Dictionary<string, object?>>
            {
                new Dictionary<string, object?>
                {
                    { "campaign", "Summer Sale" },
                    { "revenue", 50000 },
                    { "conversions", 150 }
                }
            },
            TotalRows = 1,
            GeneratedUtc = DateTime.UtcNow
        };
    }
}
