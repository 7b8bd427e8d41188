namespace TorroZo.Services.Obelisk.Compliance;

/// <summary>
/// Service interface for compliance reporting and audit trails
/// </summary>
public interface IComplianceReportingService
{
    /// <summary>
    /// Generates a comprehensive security compliance report
    /// </summary>
    /// <param name="reportType">Type of compliance report to generate</param>
    /// <param name="startDate">Report start date</param>
    /// <param name="endDate">Report end date</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Compliance report</returns>
    Task<ComplianceReport> GenerateComplianceReportAsync(ComplianceReportType reportType, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Generates an audit trail report for specific user actions
    /// </summary>
    /// <param name="userId">User ID to track</param>
    /// <param name="startDate">Report start date</param>
    /// <param name="endDate">Report end date</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Audit trail report</returns>
    Task<AuditTrailReport> GenerateAuditTrailAsync(string userId, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Generates a data retention compliance report
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Data retention compliance report</returns>
    Task<DataRetentionReport> GenerateDataRetentionReportAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Exports compliance report to specified format
    /// </summary>
    /// <param name="report">Compliance report to export</param>
    /// <param name="format">Export format</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Exported report data</returns>
    Task<byte[]> ExportReportAsync(ComplianceReport report, ExportFormat format, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets compliance metrics for a specific period
    /// </summary>
    /// <param name="startDate">Metrics start date</param>
    /// <param name="endDate">Metrics end date</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Compliance metrics</returns>
    Task<ComplianceMetrics> GetComplianceMetricsAsync(DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Schedules automated compliance reporting
    /// </summary>
    /// <param name="reportSchedule">Report schedule configuration</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if scheduling successful</returns>
    Task<bool> ScheduleReportAsync(ReportSchedule reportSchedule, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets compliance violations summary
    /// </summary>
    /// <param name="severity">Minimum violation severity to include</param>
    /// <param name="startDate">Start date for violations</param>
    /// <param name="endDate">End date for violations</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of compliance violations</returns>
    Task<List<ComplianceViolation>> GetComplianceViolationsAsync(ComplianceViolationSeverity severity, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default);
}
