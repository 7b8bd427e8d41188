/*
 * Defines the analytics shapes: enums for event, threat, trend and compliance kinds, daily
 * counters that take in single events through their update methods, and containers for reports,
 * dashboards, trends and search results. EmailMetrics and SecurityMetrics are the only types here
 * with logic. Each update call changes the counters in place, so one instance builds up totals as
 * events are fed to it one by one. The remaining classes only carry values that other code fills
 * in.
 */
namespace TorroZo.Common.Obelisk.Models;

public enum EmailMetricEventType { Inbound, Outbound, Spam, Virus }

public enum ThreatType { Virus, Phishing, Malware, SuspiciousActivity }

public enum ThreatSeverity { Low, Medium, High, Critical }

/// <summary>
/// Daily is an alias of Day with the same value, so the two cannot be told apart once stored or
/// switched on.
/// </summary>
public enum TrendGranularity { Hour, Day, Week, Month, Daily = Day }

public enum ComplianceStandard { GDPR, HIPAA, SOX, PCI_DSS }

public enum ComplianceStatus { Unknown, Compliant, PartiallyCompliant, NonCompliant, InReview }

/// <summary>Per-day mail counters</summary>
public class EmailMetrics
{
    public DateTime Date { get; set; }
    public int TotalEmails { get; set; }
    public int InboundEmails { get; set; }
    public int OutboundEmails { get; set; }
    public int SpamCount { get; set; }
    public int VirusCount { get; set; }
    public double AverageSize { get; set; }

    /// <summary>
    /// Folds one event into the counters in place; call it once per event, because calling it again
    /// counts the event twice.
    /// </summary>
    public void UpdateWithEvent(EmailMetricEvent emailEvent)
    {
        switch (emailEvent.EventType)
        {
            // Spam and virus events return early, so they raise only their own counter and never
            // touch TotalEmails or AverageSize.
            case EmailMetricEventType.Spam: SpamCount++; return;
            case EmailMetricEventType.Virus: VirusCount++; return;
            case EmailMetricEventType.Inbound: InboundEmails++; break;
            case EmailMetricEventType.Outbound: OutboundEmails++; break;
        }
        // Any event type not listed above, for example an integer cast out of range, skips the
        // switch and is still counted here.
        TotalEmails++;
        // Running mean, so no list of past sizes is kept: with AverageSize 100 after one email and
        // a new 300-byte event, TotalEmails becomes 2 and the average becomes 100 + (300 - 100) /
        // 2 = 200.
        AverageSize += (emailEvent.Size - AverageSize) / TotalEmails;
    }
}

/// <summary>Per-day threat counters</summary>
public class SecurityMetrics
{
    public DateTime Date { get; set; }
    public int TotalThreats { get; set; }
    public int VirusCount { get; set; }
    public int PhishingCount { get; set; }
    public int MalwareCount { get; set; }
    public int SuspiciousActivityCount { get; set; }

    public void UpdateWithThreat(SecurityThreatEvent threat)
    {
        // Raised before the switch, so a threat type outside the four cases still counts in the
        // total, and TotalThreats can then exceed the sum of the four counters.
        TotalThreats++;
        switch (threat.ThreatType)
        {
            case ThreatType.Virus: VirusCount++; break;
            case ThreatType.Phishing: PhishingCount++; break;
            case ThreatType.Malware: MalwareCount++; break;
            case ThreatType.SuspiciousActivity: SuspiciousActivityCount++; break;
        }
    }
}

public class DashboardMetrics
{
    public int TodayEmailCount { get; set; }
    public int TodaySpamCount { get; set; }
    public int TodayVirusCount { get; set; }
    public int TodayThreatCount { get; set; }
    public int CurrentQueueSize { get; set; }
    public double AverageProcessingTime { get; set; }
    public TimeSpan SystemUptime { get; set; }
    public DateTime LastUpdated { get; set; }
}

public class EmailVolumeTrend
{
    public DateTime Timestamp { get; set; }
    public int InboundCount { get; set; }
    public int OutboundCount { get; set; }
    public int SpamCount { get; set; }
}

public class SpamTrendData
{
    public DateTime Date { get; set; }
    public int SpamCount { get; set; }
    public Dictionary<string, int> SpamTypes { get; set; } = new();
}

public class DomainStatistics
{
    public string Domain { get; set; } = string.Empty;
    public int EmailCount { get; set; }
    public int SpamCount { get; set; }
    public double SpamPercentage { get; set; }
}

public class SpamDetectionMetrics
{
    public int TotalEmailsProcessed { get; set; }
    public int SpamDetected { get; set; }
    public int FalsePositives { get; set; }
    public int FalseNegatives { get; set; }
    public double Precision { get; set; }
    public double Recall { get; set; }
    public double Accuracy { get; set; }
    public double F1Score { get; set; }
}

public class PerformanceMetrics
{
    public double AverageProcessingTimeMs { get; set; }
    public int ThroughputEmailsPerHour { get; set; }
    public TimeSpan SystemUptime { get; set; }
    public long MemoryUsageMB { get; set; }
    public double CpuUsagePercent { get; set; }
}

public class MailQueueStatus
{
    public int TotalQueued { get; set; }
    public int ProcessingCount { get; set; }
    public int FailedCount { get; set; }
}

public class EmailAnalyticsReport
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public DateTime GeneratedAt { get; set; }
    public string? Domain { get; set; }
    public EmailMetrics EmailMetrics { get; set; } = new();
    public SecurityMetrics SecurityMetrics { get; set; } = new();
    public PerformanceMetrics PerformanceMetrics { get; set; } = new();
    public List<DomainStatistics> TopDomains { get; set; } = new();
    public List<SpamTrendData> SpamTrends { get; set; } = new();
}

/// <summary>
/// A positional record, so two ranges with the same Start and End compare equal.
/// </summary>
public record DateRange(DateTime Start, DateTime End);

public class ComplianceReport
{
    public ComplianceStandard Standard { get; set; }
    /// <summary>
    /// Starts with both ends at DateTime.MinValue until a real period is assigned.
    /// </summary>
    public DateRange ReportPeriod { get; set; } = new(default, default);
    public DateTime GeneratedAt { get; set; }
    public List<ComplianceItem> ComplianceItems { get; set; } = new();
}

public class ComplianceItem
{
    public string Requirement { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public ComplianceStatus Status { get; set; }
}

public class EmailSearchResults
{
    public List<EmailSearchResult> Results { get; set; } = new();
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
    public bool HasNextPage { get; set; }
}

public class EmailSearchResult
{
    public string Id { get; set; } = string.Empty;
    public string Subject { get; set; } = string.Empty;
    public string From { get; set; } = string.Empty;
    public string To { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
    public List<string> SecurityFlags { get; set; } = new();
}
