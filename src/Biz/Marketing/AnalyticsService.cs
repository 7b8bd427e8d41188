using Microsoft.Extensions.Logging;
using TorroZo.Common.Biz.Marketing;
using System;
using System.Threading.Tasks;

namespace TorroZo.Services.Biz.Marketing;

/// <summary>
/// Service for generating and managing analytics reports
/// </summary>
public class AnalyticsService
{
    public AnalyticsService(ILogger<AnalyticsService> logger)
    {
    }

    /// <summary>
    /// Generates a custom analytics report
    /// </summary>
    public async Task<ReportResponse> GenerateReportAsync(GenerateReportRequest request, DbObjectId merchantId, DbObjectId userId)
    {
        return await Task.FromResult(new ReportResponse
        {
            Id = DbObjectId.NewId(),
            ReportType = request.ReportType,
            GeneratedOnUtc = DateTime.UtcNow
        });
    }
}
