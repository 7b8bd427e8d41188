/*
 * Plain data classes that hold compliance, audit-trail, data-retention and security-metric
 * results. None of them holds logic, so any scoring, ranges or period checks come from the code
 * that fills them. ComplianceReport is the hub. It always owns a SecurityMetrics instance and
 * empty violation, recommendation and metadata collections, while its data-protection,
 * email-security and access-control sections stay null until set. Each collection is created along
 * with its object, so readers can iterate without null checks unless a caller assigns null.
 */
using System;
using System.Collections.Generic;

namespace TorroZo.Services.Obelisk.Compliance;

public class ComplianceReport
{
    /// <summary>
    /// Each new instance gets a fresh GUID string, but the public setter lets a caller or
    /// deserializer replace it.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public ComplianceReportType ReportType { get; set; }
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    /// <summary>
    /// Taken at construction time, so a report built early and filled later shows the earlier
    /// moment.
    /// </summary>
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
    /// <summary>
    /// Nothing here ties ComplianceScore to Status; each is set on its own.
    /// </summary>
    public double ComplianceScore { get; set; }
    public ComplianceStatus Status { get; set; }
    /// <summary>
    /// Allocated eagerly, unlike the three optional sections below, so it is not null on a new
    /// report.
    /// </summary>
    public SecurityMetrics SecurityMetrics { get; set; } = new();
    /// <summary>
    /// Null until a caller fills this section, so check before reading.
    /// </summary>
    public DataProtectionCompliance? DataProtection { get; set; }
    public EmailSecurityCompliance? EmailSecurity { get; set; }
    public AccessControlCompliance? AccessControl { get; set; }
    public List<ComplianceViolation> Violations { get; set; } = new();
    public List<string> Recommendations { get; set; } = new();
    /// <summary>
    /// Values are typed object, so consumers must cast them.
    /// </summary>
    public Dictionary<string, object> Metadata { get; set; } = new();
}

public class AuditTrailReport
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public DateTime PeriodStart { get; set; }
    public DateTime PeriodEnd { get; set; }
    public string? UserId { get; set; }
    /// <summary>
    /// TotalEvents is a long while the per-type and per-user counts are int, and nothing here keeps
    /// the dictionary sums equal to it.
    /// </summary>
    public long TotalEvents { get; set; }
    public Dictionary<string, int> EventsByType { get; set; } = new();
    public Dictionary<string, int> EventsByUser { get; set; } = new();
    /// <summary>
    /// Nothing here stops one event from appearing in several of these lists.
    /// </summary>
    public List<AuditEvent> HighRiskEvents { get; set; } = new();
    public List<AuditEvent> FailedAccessAttempts { get; set; } = new();
    public List<AuditEvent> DataAccessEvents { get; set; } = new();
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
}

public class DataRetentionReport
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
    public List<DataRetentionPolicy> ActivePolicies { get; set; } = new();
    public List<DataRetentionItem> EligibleForDeletion { get; set; } = new();
    public List<DataRetentionItem> RecentlyDeleted { get; set; } = new();
    /// <summary>
    /// Stored separately rather than summed from the items' SizeBytes.
    /// </summary>
    public long TotalDataSizeBytes { get; set; }
    /// <summary>
    /// Keyed by string, with no link enforced to the entries in ActivePolicies.
    /// </summary>
    public Dictionary<string, RetentionComplianceStatus> ComplianceByPolicy { get; set; } = new();
}

public class ComplianceMetrics
{
    public double OverallScore { get; set; }
    public List<ComplianceTrendPoint> Trend { get; set; } = new();
    public Dictionary<string, double> ScoresByCategory { get; set; } = new();
    public int ActiveViolations { get; set; }
    public int ResolvedViolations { get; set; }
    public List<ComplianceEvent> RecentEvents { get; set; } = new();
}

public class DataProtectionCompliance
{
    public bool IsGdprCompliant { get; set; }
    public double EncryptionScore { get; set; }
    public double AnonymizationScore { get; set; }
    public double RetentionScore { get; set; }
    public List<DataProcessingActivity> ProcessingActivities { get; set; } = new();
}

public class EmailSecurityCompliance
{
    public double SpfComplianceRate { get; set; }
    public double DkimComplianceRate { get; set; }
    public double DmarcComplianceRate { get; set; }
    public double EncryptionScore { get; set; }
    public double AntiSpamScore { get; set; }
}

public class AccessControlCompliance
{
    public double MfaComplianceRate { get; set; }
    public double PasswordPolicyComplianceRate { get; set; }
    public double RbacComplianceScore { get; set; }
    public double PrivilegeReviewScore { get; set; }
}

public class DataRetentionItem
{
    public string Id { get; set; } = string.Empty;
    public string DataType { get; set; } = string.Empty;
    public long SizeBytes { get; set; }
    public DateTime CreatedAt { get; set; }
    /// <summary>
    /// No check keeps this after CreatedAt.
    /// </summary>
    public DateTime EligibleForDeletionAt { get; set; }
    /// <summary>
    /// Nullable, so an item may carry no policy link.
    /// </summary>
    public string? PolicyId { get; set; }
}

public class SecurityMetrics
{
    public double OverallScore { get; set; }
    public double AuthenticationScore { get; set; }
    public double EncryptionScore { get; set; }
    public double AccessControlScore { get; set; }
    public double VulnerabilityScore { get; set; }
    public double NetworkSecurityScore { get; set; }
    public int SecurityIncidents { get; set; }
    public int FailedLoginAttempts { get; set; }
    public int SuccessfulAuthentications { get; set; }
    public int PolicyViolations { get; set; }
    /// <summary>
    /// Nullable, so a report can leave the last scan time unset.
    /// </summary>
    public DateTime? LastSecurityScan { get; set; }
    public Dictionary<string, int> AlertsBySeverity { get; set; } = new();
    public List<SecurityTrendPoint> SecurityTrends { get; set; } = new();
}

public class SecurityTrendPoint
{
    public DateTime Timestamp { get; set; }
    public double Score { get; set; }
    /// <summary>
    /// Free text, so points for different metrics can share one list and must be filtered by this
    /// value.
    /// </summary>
    public string MetricType { get; set; } = string.Empty;
}
