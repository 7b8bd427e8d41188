using TorroZo.Restme.Core.Models;

namespace TorroZo.Services.Obelisk.Alerting;

/// <summary>
/// Security alert severity levels
/// </summary>
public enum AlertSeverity
{
    Low = 0,
    Medium = 1,
    High = 2,
    Critical = 3
}

/// <summary>
/// Alert status
/// </summary>
public enum AlertStatus
{
    Open = 0,
    Acknowledged = 1,
    InProgress = 2,
    Resolved = 3,
    Closed = 4,
    Suppressed = 5
}

/// <summary>
/// Interface for security alerting service
/// </summary>
public interface ISecurityAlertingService
{
    /// <summary>
    /// Create a new security alert
    /// </summary>
    /// <param name="alert">Alert details</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Created alert with ID</returns>
    Task<SecurityAlert> CreateAlertAsync(SecurityAlert alert, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get security alerts by severity
    /// </summary>
    /// <param name="severity">Alert severity level</param>
    /// <param name="limit">Maximum number of alerts</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of alerts</returns>
    Task<List<SecurityAlert>> GetActiveAlertsAsync(AlertSeverity severity = AlertSeverity.Low, int limit = 50, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Acknowledge security alert
    /// </summary>
    /// <param name="alertId">Alert ID</param>
    /// <param name="acknowledgedBy">User acknowledging</param>
    /// <param name="notes">Acknowledgment notes</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Success status</returns>
    Task<bool> AcknowledgeAlertAsync(string alertId, string acknowledgedBy, string notes = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Resolve security alert
    /// </summary>
    /// <param name="alertId">Alert ID</param>
    /// <param name="resolvedBy">User resolving</param>
    /// <param name="resolution">Resolution details</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Success status</returns>
    Task<bool> ResolveAlertAsync(string alertId, string resolvedBy, AlertResolution resolution, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Create incident from alert
    /// </summary>
    /// <param name="alertId">Alert ID</param>
    /// <param name="createdBy">User creating incident</param>
    /// <param name="incident">Incident details</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Created incident</returns>
    Task<SecurityIncident> CreateIncidentFromAlertAsync(string alertId, string createdBy, SecurityIncident incident, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get security incidents
    /// </summary>
    /// <param name="priority">Incident priority</param>
    /// <param name="status">Incident status</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of incidents</returns>
    Task<List<SecurityIncident>> GetIncidentsAsync(IncidentPriority priority = IncidentPriority.Low, IncidentStatus? status = null, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Update incident status
    /// </summary>
    /// <param name="incidentId">Incident ID</param>
    /// <param name="status">New status</param>
    /// <param name="updatedBy">User updating</param>
    /// <param name="notes">Update notes</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Success status</returns>
    Task<bool> UpdateIncidentStatusAsync(string incidentId, IncidentStatus status, string updatedBy, string notes, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Configure alert rule
    /// </summary>
    /// <param name="rule">Alert rule configuration</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Success status</returns>
    Task<bool> ConfigureAlertRuleAsync(AlertRule rule, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Configure notification channel
    /// </summary>
    /// <param name="channel">Notification channel configuration</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Success status</returns>
    Task<bool> ConfigureNotificationChannelAsync(NotificationChannel channel, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Execute automated response
    /// </summary>
    /// <param name="alertId">Alert ID</param>
    /// <param name="responseAction">Response action to execute</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Response execution result</returns>
    Task<ResponseExecutionResult> ExecuteAutomatedResponseAsync(string alertId, ResponseAction responseAction, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Get escalation rules
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Escalation rules</returns>
    Task<List<EscalationRule>> GetEscalationRulesAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Check for alert escalation needs
    /// </summary>
    /// <param name="alertId">Alert ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Success status</returns>
    Task<bool> ProcessAlertEscalationAsync(string alertId, CancellationToken cancellationToken = default);
}

/// <summary>
/// Alert resolution types
/// </summary>
public enum ResolutionType
{
    Resolved = 0,
    FalsePositive = 1,
    Duplicate = 2,
    Acknowledged = 3,
    Escalated = 4
}

/// <summary>
/// Incident priority levels
/// </summary>
public enum IncidentPriority
{
    Low = 0,
    Medium = 1,
    High = 2,
    Critical = 3
}

/// <summary>
/// Incident status
/// </summary>
public enum IncidentStatus
{
    Open = 0,
    InProgress = 1,
    Resolved = 2,
    Closed = 3,
    Cancelled = 4
}

/// <summary>
/// Response action types
/// </summary>
public enum ResponseActionType
{
    BlockIp = 0,
    QuarantineEmail = 1,
    DisableUser = 2,
    SendNotification = 3,
    CreateTicket = 4,
    RunScript = 5,
    UpdateFirewall = 6,
    IsolateSystem = 7
}

/// <summary>
/// Impact level
/// </summary>
public enum ImpactLevel
{
    None = 0,
    Low = 1,
    Medium = 2,
    High = 3,
    Critical = 4
}

/// <summary>
/// Notification channel types
/// </summary>
public enum NotificationChannelType
{
    Email = 0,
    Sms = 1,
    Webhook = 2,
    Slack = 3,
    Teams = 4,
    PagerDuty = 5,
    Syslog = 6
}
