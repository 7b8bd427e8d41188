using TorroZo.Services.Obelisk.Security;

namespace TorroZo.Services.Obelisk.Monitoring;

/// <summary>
/// Service interface for security monitoring and dashboard data
/// </summary>
public interface ISecurityMonitoringService
{
    /// <summary>
    /// Gets comprehensive security dashboard data
    /// </summary>
    /// <param name="timeRange">Time range for the data</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Security dashboard data</returns>
    Task<SecurityDashboard> GetSecurityDashboardAsync(TimeRange timeRange, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets real-time security metrics
    /// </summary>
    /// <param name="startTime">Start time for metrics</param>
    /// <param name="endTime">End time for metrics</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Security metrics</returns>
    Task<SecurityMetrics> GetSecurityMetricsAsync(DateTime startTime, DateTime endTime, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets security events for monitoring
    /// </summary>
    /// <param name="severity">Minimum severity level</param>
    /// <param name="limit">Maximum number of events to return</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of security events</returns>
    Task<List<SecurityEvent>> GetRecentSecurityEventsAsync(SecurityEventSeverity severity = SecurityEventSeverity.Low, int limit = 100, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Records a security event for monitoring
    /// </summary>
    /// <param name="securityEvent">Security event to record</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if recorded successfully</returns>
    Task<bool> RecordSecurityEventAsync(SecurityEvent securityEvent, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets threat detection statistics
    /// </summary>
    /// <param name="timeRange">Time range for statistics</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Threat detection statistics</returns>
    Task<ThreatDetectionStats> GetThreatDetectionStatsAsync(TimeRange timeRange, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets connection monitoring data
    /// </summary>
    /// <param name="timeRange">Time range for data</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Connection monitoring data</returns>
    Task<ConnectionMonitoringData> GetConnectionMonitoringDataAsync(TimeRange timeRange, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets email authentication statistics
    /// </summary>
    /// <param name="timeRange">Time range for statistics</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Email authentication statistics</returns>
    Task<EmailAuthenticationStats> GetEmailAuthenticationStatsAsync(TimeRange timeRange, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets rate limiting statistics
    /// </summary>
    /// <param name="timeRange">Time range for statistics</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Rate limiting statistics</returns>
    Task<RateLimitingStats> GetRateLimitingStatsAsync(TimeRange timeRange, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets top threat sources
    /// </summary>
    /// <param name="timeRange">Time range for data</param>
    /// <param name="limit">Maximum number of sources to return</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of top threat sources</returns>
    Task<List<ThreatSource>> GetTopThreatSourcesAsync(TimeRange timeRange, int limit = 10, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets security health score
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Security health score</returns>
    Task<SecurityHealthScore> GetSecurityHealthScoreAsync(CancellationToken cancellationToken = default);
}
