using TorroZo.Common.Obelisk.Models;

namespace TorroZo.Services.Obelisk.Analytics;

/// <summary>
/// Email analytics and reporting service interface
/// </summary>
public interface IEmailAnalyticsService
{
    /// <summary>
    /// Record email metric event
    /// </summary>
    Task RecordEmailMetricAsync(EmailMetricEvent emailEvent);
    
    /// <summary>
    /// Record security threat event
    /// </summary>
    Task RecordSecurityThreatAsync(SecurityThreatEvent threatEvent);
    
    /// <summary>
    /// Get overall email system metrics for dashboard
    /// </summary>
    Task<DashboardMetrics> GetDashboardMetricsAsync();
    
    /// <summary>
    /// Get email volume trends over time
    /// </summary>
    Task<List<EmailVolumeTrend>> GetEmailVolumeTrendsAsync(DateTime startDate, DateTime endDate, TrendGranularity granularity = TrendGranularity.Daily);
    
    /// <summary>
    /// Get spam detection trends
    /// </summary>
    Task<List<SpamTrendData>> GetSpamTrendsAsync(DateTime startDate, DateTime endDate);
    
    /// <summary>
    /// Get top domains analysis
    /// </summary>
    Task<List<DomainStatistics>> GetTopDomainsAsync(DateTime startDate, DateTime endDate, int limit = 10);
    
    /// <summary>
    /// Get security metrics and threats
    /// </summary>
    Task<SecurityMetrics> GetSecurityMetricsAsync(DateTime date);
    
    /// <summary>
    /// Get recent security threats
    /// </summary>
    Task<List<SecurityThreatEvent>> GetRecentSecurityThreatsAsync(int hours = 24, int limit = 50);
    
    /// <summary>
    /// Get spam detection accuracy metrics
    /// </summary>
    Task<SpamDetectionMetrics> GetSpamDetectionMetricsAsync(DateTime startDate, DateTime endDate);
    
    /// <summary>
    /// Get system performance metrics
    /// </summary>
    Task<PerformanceMetrics> GetPerformanceMetricsAsync();
    
    /// <summary>
    /// Get mail queue status
    /// </summary>
    Task<MailQueueStatus> GetMailQueueStatusAsync();
    
    /// <summary>
    /// Generate comprehensive email analytics report
    /// </summary>
    Task<EmailAnalyticsReport> GenerateAnalyticsReportAsync(DateTime startDate, DateTime endDate, string? domain = null);

    /// <summary>
    /// Generate compliance report (GDPR, HIPAA, PCI-DSS)
    /// </summary>
    Task<ComplianceReport> GenerateComplianceReportAsync(ComplianceStandard standard, DateTime startDate, DateTime endDate);
    
    /// <summary>
    /// Search emails with advanced filters
    /// </summary>
    Task<EmailSearchResults> SearchEmailsAsync(string query, DateTime startDate, DateTime endDate, Dictionary<string, string> filters, int pageSize = 20, int pageNumber = 1);
}
