/*
 * Plain data records for compliance tracking: violations, audit events, retention policies,
 * processing activities, score trend points, compliance events and report schedules. None of them
 * has behaviour. String properties start empty and list properties start as empty lists, so
 * readers need not null-check them unless a caller assigns null. DateTime properties have no
 * initializer and hold DateTime.MinValue until set, and enum properties hold the member whose
 * value is zero.
 */
namespace TorroZo.Services.Obelisk.Compliance;

/// <summary>
/// Compliance violation
/// </summary>
public class ComplianceViolation
{
    public DateTime Timestamp { get; set; }
    public ComplianceViolationSeverity Severity { get; set; }
    public string Category { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string AffectedResource { get; set; } = string.Empty;
    /// <summary>
    /// Starts false, so a newly built violation counts as open until something sets it.
    /// </summary>
    public bool IsResolved { get; set; }
}

/// <summary>
/// Audit trail event
/// </summary>
public class AuditEvent
{
    public string UserId { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Resource { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public bool Success { get; set; }
}

/// <summary>
/// Data retention policy
/// </summary>
public class DataRetentionPolicy
{
    /// <summary>
    /// Each new policy gets a fresh GUID in the default hyphenated 36-character form. The public
    /// setter lets a stored value replace it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
    /// <summary>
    /// With no initializer this is TimeSpan.Zero until assigned.
    /// </summary>
    public TimeSpan RetentionPeriod { get; set; }
    public bool IsActive { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>
/// Data processing activity (GDPR record of processing)
/// </summary>
public class DataProcessingActivity
{
    /// <summary>
    /// Same hyphenated GUID default as the retention policy id.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Name { get; set; } = string.Empty;
    public string Purpose { get; set; } = string.Empty;
    public string LegalBasis { get; set; } = string.Empty;
    public List<string> DataCategories { get; set; } = new();
    public bool RequiresConsent { get; set; }
    public DateTime LastReviewed { get; set; }
}

/// <summary>
/// Compliance score trend point
/// </summary>
public class ComplianceTrendPoint
{
    public DateTime Timestamp { get; set; }
    public double Score { get; set; }
    public string Category { get; set; } = string.Empty;
}

/// <summary>
/// Compliance event
/// </summary>
public class ComplianceEvent
{
    public DateTime Timestamp { get; set; }
    public string EventType { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public ComplianceViolationSeverity Severity { get; set; }
}

/// <summary>
/// Report schedule (Mongo report_schedules)
/// </summary>
public class ReportSchedule
{
    /// <summary>
    /// Unlike the other records, this id uses the "N" format: 32 hex digits with no hyphens. A
    /// string from this id never equals a hyphenated id from the same GUID.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = string.Empty;
    public ComplianceReportType ReportType { get; set; }
    public ExportFormat Format { get; set; }
    public List<string> Recipients { get; set; } = new();
    public ScheduleFrequency Frequency { get; set; }
    /// <summary>
    /// Holds DateTime.MinValue until a caller sets the first run time.
    /// </summary>
    public DateTime NextExecution { get; set; }
}
