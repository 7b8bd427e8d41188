/*
 * Data shapes for security alerting: alerts, the incidents that group them, alert rules,
 * notification channels, automated response actions and escalation rules. The types carry no
 * behaviour. A SecurityIncident refers to its alerts through SourceAlertIds, and a SecurityAlert
 * refers back through RelatedIncidentId, both plain strings rather than object references. Ids
 * default to a fresh GUID, so a new instance can be told apart before it is stored.
 */
namespace TorroZo.Services.Obelisk.Alerting;

/// <summary>
/// Security alert (Mongo security_alerts, cached as JSON)
/// </summary>
public class SecurityAlert
{
    /// <summary>
    /// ToString("N") gives 32 hex digits with no hyphens.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    /// <summary>
    /// Enums start at their zero value unless set.
    /// </summary>
    public AlertSeverity Severity { get; set; }
    public AlertStatus Status { get; set; }
    /// <summary>
    /// Not set by default; stays DateTime.MinValue until a caller fills it.
    /// </summary>
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// The acknowledgement flag and its who, when and notes fields are set separately; nothing here
    /// keeps them consistent.
    /// </summary>
    public bool IsAcknowledged { get; set; }
    public string? AcknowledgedBy { get; set; }
    public DateTime? AcknowledgedAt { get; set; }
    public string? AcknowledgmentNotes { get; set; }
    /// <summary>
    /// Null until a resolution is attached.
    /// </summary>
    public AlertResolution? Resolution { get; set; }
    public string? RelatedIncidentId { get; set; }
    public List<ResponseAction> AutomatedActions { get; set; } = new();
}

/// <summary>
/// Alert resolution details
/// </summary>
public class AlertResolution
{
    public ResolutionType Type { get; set; }
    public string Notes { get; set; } = string.Empty;
    public string ResolvedBy { get; set; } = string.Empty;
    public DateTime ResolvedAt { get; set; }
}

/// <summary>
/// Security incident (Mongo security_incidents, cached as JSON)
/// </summary>
public class SecurityIncident
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Title { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string CreatedBy { get; set; } = string.Empty;
    public string? ResolvedBy { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime? ResolvedAt { get; set; }
    public IncidentPriority Priority { get; set; }
    public IncidentStatus Status { get; set; }
    public ImpactLevel Impact { get; set; }
    /// <summary>
    /// Ids of the SecurityAlert records this incident was built from.
    /// </summary>
    public List<string> SourceAlertIds { get; set; } = new();
    public List<IncidentEvent> Timeline { get; set; } = new();
}

/// <summary>
/// Incident timeline entry
/// </summary>
public class IncidentEvent
{
    public string EventType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string UserId { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
}

/// <summary>
/// Alert rule (Mongo alert_rules)
/// </summary>
public class AlertRule
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    /// <summary>
    /// Alert rules and notification channels start enabled, whereas EscalationRule.IsEnabled starts
    /// false.
    /// </summary>
    public bool IsEnabled { get; set; } = true;
    public DateTime LastModified { get; set; }
    public List<ResponseAction> AutomatedResponses { get; set; } = new();
}

/// <summary>
/// Notification channel (Mongo notification_channels)
/// </summary>
public class NotificationChannel
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public NotificationChannelType Type { get; set; }
    public bool IsEnabled { get; set; } = true;
}

/// <summary>
/// Response action
/// </summary>
public class ResponseAction
{
    public string Name { get; set; } = string.Empty;
    public ResponseActionType Type { get; set; }
    public bool IsAutomated { get; set; }
    /// <summary>
    /// Null until the action has run; ExecutionSuccess defaults to false, so an action not yet run
    /// also reads as unsuccessful.
    /// </summary>
    public DateTime? ExecutedAt { get; set; }
    public bool ExecutionSuccess { get; set; }
    public string ExecutionResult { get; set; } = string.Empty;
}

/// <summary>
/// Result of an automated response
/// </summary>
public class ResponseExecutionResult
{
    /// <summary>
    /// Success is a flag separate from Errors; an empty Errors list does not by itself mark
    /// success.
    /// </summary>
    public bool Success { get; set; }
    public string Details { get; set; } = string.Empty;
    public List<string> Errors { get; set; } = new();
    public List<ResponseAction> ActionsExecuted { get; set; } = new();
}

/// <summary>
/// Escalation rule
/// </summary>
public class EscalationRule
{
    public string Name { get; set; } = string.Empty;
    public List<EscalationCondition> Conditions { get; set; } = new();
    public List<EscalationAction> Actions { get; set; } = new();
    public bool IsEnabled { get; set; }
}

/// <summary>
/// Escalation condition; Value holds an AlertSeverity for "Severity"
/// </summary>
public class EscalationCondition
{
    /// <summary>
    /// Condition kind as free text; readers have to cast Value back to the type its kind implies.
    /// </summary>
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// default! only silences the nullable warning; Value is null until set.
    /// </summary>
    public object Value { get; set; } = default!;
    /// <summary>
    /// Zero until set.
    /// </summary>
    public TimeSpan Threshold { get; set; }
}

/// <summary>
/// Escalation action
/// </summary>
public class EscalationAction
{
    public string Type { get; set; } = string.Empty;
    /// <summary>
    /// Free-form parameters keyed by name, with untyped values.
    /// </summary>
    public Dictionary<string, object> Parameters { get; set; } = new();
}
