/*
 * Builds compliance, audit-trail and data-retention reports for the mail server, and can export or
 * schedule them. GenerateComplianceReportAsync is the central path. It checks the distributed
 * cache, pulls counters from the security monitoring service and fills the type-specific sections
 * through the Populate methods. It then attaches violations and derives a score, a status and
 * recommendations, in that order, before caching the result. GetComplianceMetricsAsync reuses that
 * path for a comprehensive report, so it can be served from the same cache entry. Several private
 * helpers return fixed data instead of querying storage, and only ScheduleReportAsync writes to
 * the database.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Data.Repositories;
using TorroZo.Services.Obelisk.Monitoring;
using System.Text;
using System.Text.Json;

namespace TorroZo.Services.Obelisk.Compliance;

public class ComplianceReportingService : IComplianceReportingService
{
    private readonly ILogger<ComplianceReportingService> _logger;
    private readonly IDistributedCache _cache;
    private readonly MailServerOptions _options;
    private readonly ISecurityMonitoringService _securityMonitoring;
    /// <summary>
    /// Document store handle, used in this class only by ScheduleReportAsync to persist report
    /// schedules.
    /// </summary>
    private readonly DbCentre _dbCentre;

    // Cache keys
    private const string ComplianceReportCachePrefix = "compliance_report:";
    private const string AuditTrailCachePrefix = "audit_trail:";
    /// <summary>
    /// Absolute lifetime of a cached compliance report. Until the entry expires, repeat requests
    /// for the same type and days get the stored copy even if the monitoring counters have changed.
    /// </summary>
    private const int DefaultCacheExpiryMinutes = 30;

    public ComplianceReportingService(
        ILogger<ComplianceReportingService> logger,
        IDistributedCache cache,
        IOptions<MailServerOptions> options,
        ISecurityMonitoringService securityMonitoring,
        DbCentre dbCentre)
    {
        _logger = logger;
        _cache = cache;
        // The options value is read once here, so this instance does not see later option changes.
        _options = options.Value;
        _securityMonitoring = securityMonitoring;
        _dbCentre = dbCentre;
    }

    /// <summary>
    /// Callers must keep this order of steps: each later step reads fields set by an earlier one.
    /// The score reads the populated sections, the status reads the score and the violations, and
    /// the recommendations read all three.
    /// </summary>
    public async Task<ComplianceReport> GenerateComplianceReportAsync(
        ComplianceReportType reportType,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Generating compliance report: {ReportType} for period {StartDate} to {EndDate}",
                reportType, startDate, endDate);

            // The key holds the report type name plus the start and end dates as yyyyMMdd. Times
            // of day are dropped, so two ranges that fall on the same calendar days share one
            // cached report.
            var cacheKey = $"{ComplianceReportCachePrefix}{reportType}_{startDate:yyyyMMdd}_{endDate:yyyyMMdd}";

            // Check cache first
            var cached = await _cache.GetStringAsync(cacheKey, cancellationToken);
            // An empty cached string counts as a miss, so the report is rebuilt rather than
            // deserialized.
            if (!string.IsNullOrEmpty(cached))
            {
                _logger.LogDebug("Returning cached compliance report");
                // If the cached JSON deserializes to null, an empty ComplianceReport is returned
                // without the requested type or period.
                return JsonSerializer.Deserialize<ComplianceReport>(cached) ?? new ComplianceReport();
            }

            var report = new ComplianceReport
            {
                ReportType = reportType,
                PeriodStart = startDate,
                PeriodEnd = endDate,
                GeneratedAt = DateTime.UtcNow
            };

            var monitoringTimeRange = new TorroZo.Services.Obelisk.Monitoring.TimeRange { StartTime = startDate, EndTime = endDate };
            var monitoringMetrics = await _securityMonitoring.GetSecurityMetricsAsync(startDate, endDate, cancellationToken);

            // SecurityMetrics is filled for every report type, before the type switch. Each count
            // is capped at int.MaxValue before the int cast so a large counter cannot wrap. The
            // authentication score is successes over all attempts times 100, and 100 when there
            // were no attempts. For example, 900 successes and 100 failures give 90. The other
            // scores pick one of two fixed values depending on whether their counter is nonzero.
            report.SecurityMetrics = new SecurityMetrics
            {
                OverallScore = CalculateOverallSecurityScore(monitoringMetrics),
                AuthenticationScore = monitoringMetrics.SuccessfulAuthentications + monitoringMetrics.AuthenticationFailures > 0
                    ? (double)monitoringMetrics.SuccessfulAuthentications / (monitoringMetrics.SuccessfulAuthentications + monitoringMetrics.AuthenticationFailures) * 100
                    : 100,
                EncryptionScore = 85,
                AccessControlScore = monitoringMetrics.BlockedConnections > 0 ? 90 : 95,
                VulnerabilityScore = monitoringMetrics.VirusDetections > 0 ? 75 : 95,
                NetworkSecurityScore = monitoringMetrics.RateLimitedConnections > 0 ? 85 : 95,
                SecurityIncidents = (int)Math.Min(monitoringMetrics.VirusDetections + monitoringMetrics.SpamDetected, int.MaxValue),
                FailedLoginAttempts = (int)Math.Min(monitoringMetrics.AuthenticationFailures, int.MaxValue),
                SuccessfulAuthentications = (int)Math.Min(monitoringMetrics.SuccessfulAuthentications, int.MaxValue),
                PolicyViolations = (int)Math.Min(monitoringMetrics.BlockedConnections, int.MaxValue),
                LastSecurityScan = DateTime.UtcNow.AddHours(-1)
            };

            // Generate type-specific compliance data
            switch (reportType)
            {
                // A report type not listed here adds no section, leaving DataProtection,
                // AccessControl and EmailSecurity null.
                case ComplianceReportType.Security:
                    await PopulateSecurityComplianceAsync(report, cancellationToken);
                    break;
                case ComplianceReportType.DataProtection:
                    await PopulateDataProtectionComplianceAsync(report, cancellationToken);
                    break;
                case ComplianceReportType.AccessControl:
                    await PopulateAccessControlComplianceAsync(report, cancellationToken);
                    break;
                case ComplianceReportType.EmailSecurity:
                    await PopulateEmailSecurityComplianceAsync(report, cancellationToken);
                    break;
                // Comprehensive runs all four populate steps one after another, each awaited
                // before the next starts.
                case ComplianceReportType.Comprehensive:
                    await PopulateSecurityComplianceAsync(report, cancellationToken);
                    await PopulateDataProtectionComplianceAsync(report, cancellationToken);
                    await PopulateAccessControlComplianceAsync(report, cancellationToken);
                    await PopulateEmailSecurityComplianceAsync(report, cancellationToken);
                    break;
            }

            // Get violations
            report.Violations = await GetComplianceViolationsAsync(
                ComplianceViolationSeverity.Low, startDate, endDate, cancellationToken);

            // Calculate overall compliance score
            report.ComplianceScore = CalculateOverallComplianceScore(report);
            // Violations are fetched from the lowest severity up. More than ten of them forces
            // NonCompliant whatever the score.
            report.Status = DetermineComplianceStatus(report.ComplianceScore, report.Violations.Count);

            // Generate recommendations
            report.Recommendations = GenerateComplianceRecommendations(report);

            // Cache the report
            var reportJson = JsonSerializer.Serialize(report);
            // The finished report, including its score, status and recommendations, is stored as
            // JSON so a cache hit returns the same derived values.
            await _cache.SetStringAsync(cacheKey, reportJson, new DistributedCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(DefaultCacheExpiryMinutes)
            }, cancellationToken);

            _logger.LogInformation("Generated compliance report {ReportId} with score {Score}",
                report.Id, report.ComplianceScore);
            return report;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating compliance report");
            // The rethrow keeps the original stack trace, so cache and monitoring failures reach
            // the caller after being logged.
            throw;
        }
    }

    /// <summary>
    /// A null userId is passed through to the event source and logged as ALL. All lists in the
    /// result are built from one in-memory fetch of events.
    /// </summary>
    public async Task<AuditTrailReport> GenerateAuditTrailAsync(
        string? userId,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Generating audit trail report for user {UserId} from {StartDate} to {EndDate}",
                userId ?? "ALL", startDate, endDate);

            var report = new AuditTrailReport
            {
                UserId = userId,
                PeriodStart = startDate,
                PeriodEnd = endDate,
                GeneratedAt = DateTime.UtcNow
            };

            // Get audit events from database/logs (implementation depends on storage)
            var auditEvents = await GetAuditEventsFromDatabaseAsync(userId, startDate, endDate, cancellationToken);
            // TotalEvents counts every fetched event, while the three lists below are capped at
            // 50, 100 and 200, newest first. String matching on EventType uses Contains, which is
            // case-sensitive. A failed Login event lands in both HighRiskEvents and
            // FailedAccessAttempts.
            report.TotalEvents = auditEvents.Count;

            // Aggregate events by type
            report.EventsByType = auditEvents
                .GroupBy(e => e.EventType)
                .ToDictionary(g => g.Key, g => g.Count());

            // Aggregate events by user
            report.EventsByUser = auditEvents
                .GroupBy(e => e.UserId)
                .ToDictionary(g => g.Key, g => g.Count());

            // Get high-risk events (failed logins, admin actions, etc.)
            report.HighRiskEvents = auditEvents
                .Where(e => IsHighRiskEvent(e))
                .OrderByDescending(e => e.Timestamp)
                .Take(50)
                .ToList();

            // Get failed access attempts
            report.FailedAccessAttempts = auditEvents
                .Where(e => e.EventType.Contains("Login") && !e.Success)
                .OrderByDescending(e => e.Timestamp)
                .Take(100)
                .ToList();

            // Get data access events
            report.DataAccessEvents = auditEvents
                .Where(e => e.EventType.Contains("DataAccess") || e.EventType.Contains("Email"))
                .OrderByDescending(e => e.Timestamp)
                .Take(200)
                .ToList();

            _logger.LogInformation("Generated audit trail report {ReportId} with {EventCount} events",
                report.Id, report.TotalEvents);
            return report;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating audit trail report");
            throw;
        }
    }

    /// <summary>
    /// Steps run one after another: policies first, because the per-policy compliance loop iterates
    /// over them.
    /// </summary>
    public async Task<DataRetentionReport> GenerateDataRetentionReportAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Generating data retention report");

            var report = new DataRetentionReport
            {
                GeneratedAt = DateTime.UtcNow
            };

            // Get data retention policies
            report.ActivePolicies = await GetDataRetentionPoliciesAsync(cancellationToken);

            // Calculate total data volume
            report.TotalDataSizeBytes = await CalculateTotalDataSizeAsync(cancellationToken);

            // Identify data eligible for deletion
            report.EligibleForDeletion = await GetDataEligibleForDeletionAsync(cancellationToken);

            // Get recently deleted data
            report.RecentlyDeleted = await GetRecentlyDeletedDataAsync(cancellationToken);

            // Calculate retention compliance by policy
            foreach (var policy in report.ActivePolicies)
            {
                var compliance = await CalculateRetentionComplianceAsync(policy, cancellationToken);
                // Results are keyed by policy Id through the indexer, so a later policy with a
                // duplicate Id overwrites the earlier entry instead of throwing.
                report.ComplianceByPolicy[policy.Id] = compliance;
            }

            _logger.LogInformation("Generated data retention report {ReportId}", report.Id);
            return report;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating data retention report");
            throw;
        }
    }

    public async Task<byte[]> ExportReportAsync(
        ComplianceReport report,
        ExportFormat format,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Exporting compliance report {ReportId} as {Format}", report.Id, format);

            // Json is written indented. The other formats go through the private exporters. An
            // unlisted format throws ArgumentException, which the catch logs and rethrows.
            return format switch
            {
                ExportFormat.Json => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(report, new JsonSerializerOptions
                {
                    WriteIndented = true
                })),
                ExportFormat.Csv => await ExportToCsvAsync(report, cancellationToken),
                ExportFormat.Html => await ExportToHtmlAsync(report, cancellationToken),
                ExportFormat.Pdf => await ExportToPdfAsync(report, cancellationToken),
                ExportFormat.Excel => await ExportToExcelAsync(report, cancellationToken),
                _ => throw new ArgumentException($"Unsupported export format: {format}")
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error exporting compliance report");
            throw;
        }
    }

    /// <summary>
    /// Builds a full comprehensive report through GenerateComplianceReportAsync, so a cached report
    /// for the same days may supply the score.
    /// </summary>
    public async Task<ComplianceMetrics> GetComplianceMetricsAsync(
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var metrics = new ComplianceMetrics();

            // Generate a recent compliance report for current metrics
            var recentReport = await GenerateComplianceReportAsync(
                ComplianceReportType.Comprehensive, startDate, endDate, cancellationToken);

            metrics.OverallScore = recentReport.ComplianceScore;

            var monitoringTimeRange = new TorroZo.Services.Obelisk.Monitoring.TimeRange { StartTime = startDate, EndTime = endDate };

            // Get compliance trends
            metrics.Trend = await GetComplianceTrendAsync(monitoringTimeRange, cancellationToken);

            // Count active and resolved violations
            var violations = await GetComplianceViolationsAsync(
                ComplianceViolationSeverity.Low, startDate, endDate, cancellationToken);

            // These counts come from a second violations fetch for the same period, separate from
            // the list stored on the report.
            metrics.ActiveViolations = violations.Count(v => !v.IsResolved);
            metrics.ResolvedViolations = violations.Count(v => v.IsResolved);

            // Calculate scores by category
            metrics.ScoresByCategory = new Dictionary<string, double>
            {
                ["Security"] = recentReport.SecurityMetrics?.OverallScore ?? 85,
                ["DataProtection"] = recentReport.DataProtection?.EncryptionScore ?? 90,
                ["EmailSecurity"] = recentReport.EmailSecurity?.EncryptionScore ?? 88,
                ["AccessControl"] = recentReport.AccessControl?.MfaComplianceRate ?? 75
            };

            // Get recent compliance events
            metrics.RecentEvents = await GetRecentComplianceEventsAsync(monitoringTimeRange, cancellationToken);

            return metrics;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting compliance metrics");
            throw;
        }
    }

    /// <summary>
    /// Returns false instead of throwing when scheduling fails, so callers must check the result.
    /// </summary>
    public async Task<bool> ScheduleReportAsync(ReportSchedule reportSchedule, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Scheduling compliance report: {ScheduleName}", reportSchedule.Name);

            // Calculate next execution time
            reportSchedule.NextExecution = CalculateNextExecution(reportSchedule.Frequency);

            // Store the schedule
            var mailServerSchedulesCollection = _dbCentre.GetCollectionForMigration<ReportSchedule>("report_schedules");
            // NextExecution is set before the insert so the stored document already carries it.
            await mailServerSchedulesCollection.InsertOneAsync(reportSchedule, null, cancellationToken);

            _logger.LogInformation("Scheduled compliance report {ScheduleId} for {NextExecution}",
                reportSchedule.Id, reportSchedule.NextExecution);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error scheduling compliance report");
            return false;
        }
    }

    /// <summary>
    /// Results are sorted newest first regardless of the order the source returns.
    /// </summary>
    public async Task<List<ComplianceViolation>> GetComplianceViolationsAsync(
        ComplianceViolationSeverity severity,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var violations = await GetViolationsFromDatabaseAsync(severity, startDate, endDate, cancellationToken);

            return violations.OrderByDescending(v => v.Timestamp).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting compliance violations");
            // Errors are swallowed into an empty list, so a violation lookup failure lowers no
            // score and does not abort report generation.
            return new List<ComplianceViolation>();
        }
    }

    /// <summary>
    /// Writes the health score and status into the report's Metadata dictionary rather than into a
    /// typed section, so CalculateOverallComplianceScore does not read them.
    /// </summary>
    private async Task PopulateSecurityComplianceAsync(ComplianceReport report, CancellationToken cancellationToken)
    {
        // Get security health score from monitoring service
        var healthScore = await _securityMonitoring.GetSecurityHealthScoreAsync(cancellationToken);

        report.Metadata["SecurityHealthScore"] = healthScore.OverallScore;
        report.Metadata["SecurityStatus"] = healthScore.Status.ToString();
    }

    /// <summary>
    /// Sets fixed encryption, anonymization and retention scores. The average of these three, about
    /// 91.67, is what the overall score uses.
    /// </summary>
    private async Task PopulateDataProtectionComplianceAsync(ComplianceReport report, CancellationToken cancellationToken)
    {
        report.DataProtection = new DataProtectionCompliance
        {
            IsGdprCompliant = true,
            ProcessingActivities = await GetDataProcessingActivitiesAsync(cancellationToken),
            EncryptionScore = 95,
            AnonymizationScore = 88,
            RetentionScore = 92
        };
    }

    /// <summary>
    /// Contains no await, so it completes synchronously and always sets the same four rates.
    /// </summary>
    private async Task PopulateAccessControlComplianceAsync(ComplianceReport report, CancellationToken cancellationToken)
    {
        report.AccessControl = new AccessControlCompliance
        {
            MfaComplianceRate = 75,
            PasswordPolicyComplianceRate = 90,
            RbacComplianceScore = 85,
            PrivilegeReviewScore = 80
        };
    }

    /// <summary>
    /// Queries the monitoring service for the report's own period rather than taking separate range
    /// arguments.
    /// </summary>
    private async Task PopulateEmailSecurityComplianceAsync(ComplianceReport report, CancellationToken cancellationToken)
    {
        // Get email authentication stats from monitoring service
        var emailStats = await _securityMonitoring.GetEmailAuthenticationStatsAsync(
            new TorroZo.Services.Obelisk.Monitoring.TimeRange { StartTime = report.PeriodStart, EndTime = report.PeriodEnd },
            cancellationToken);

        // SPF, DKIM and DMARC rates all come from one pass rate times 100, so a pass rate of 0.9
        // sets each of them to 90.
        report.EmailSecurity = new EmailSecurityCompliance
        {
            SpfComplianceRate = emailStats.AuthenticationPassRate * 100,
            DkimComplianceRate = emailStats.AuthenticationPassRate * 100, // Simplified
            DmarcComplianceRate = emailStats.AuthenticationPassRate * 100,
            EncryptionScore = 90,
            AntiSpamScore = 95
        };
    }

    /// <summary>
    /// Averages the mean of each present section. For a comprehensive report with a 0.9 pass rate
    /// this gives data protection 91.67, access control 82.5 and email security (90+90+90+90+95)/5
    /// = 91. Their average is 88.39. With no scores collected the result is 100.
    /// </summary>
    private double CalculateOverallComplianceScore(ComplianceReport report)
    {
        var scores = new List<double>();

        // Security metrics count only when the report type is exactly Security, so a Comprehensive
        // report is scored from the other three sections even though SecurityMetrics is filled.
        if (report.ReportType == ComplianceReportType.Security)
            scores.Add(report.SecurityMetrics.OverallScore);

        if (report.DataProtection != null)
            scores.Add((report.DataProtection.EncryptionScore + report.DataProtection.AnonymizationScore + report.DataProtection.RetentionScore) / 3);

        if (report.EmailSecurity != null)
            scores.Add((report.EmailSecurity.SpfComplianceRate + report.EmailSecurity.DkimComplianceRate +
                       report.EmailSecurity.DmarcComplianceRate + report.EmailSecurity.EncryptionScore + report.EmailSecurity.AntiSpamScore) / 5);

        if (report.AccessControl != null)
            scores.Add((report.AccessControl.MfaComplianceRate + report.AccessControl.PasswordPolicyComplianceRate +
                       report.AccessControl.RbacComplianceScore + report.AccessControl.PrivilegeReviewScore) / 4);

        return scores.Any() ? scores.Average() : 100;
    }

    /// <summary>
    /// The violation check runs first and overrides the score. For example, 88.39 with no
    /// violations gives PartiallyCompliant, and 95 with eleven violations gives NonCompliant.
    /// </summary>
    private ComplianceStatus DetermineComplianceStatus(double score, int violationCount)
    {
        if (violationCount > 10) return ComplianceStatus.NonCompliant;
        if (score >= 90) return ComplianceStatus.Compliant;
        if (score >= 70) return ComplianceStatus.PartiallyCompliant;
        return ComplianceStatus.NonCompliant;
    }

    /// <summary>
    /// Checks are independent, so a report can get zero to three recommendations.
    /// </summary>
    private List<string> GenerateComplianceRecommendations(ComplianceReport report)
    {
        var recommendations = new List<string>();

        if (report.ComplianceScore < 90)
            recommendations.Add("Implement additional security monitoring and alerting");

        if (report.Violations.Count > 5)
            recommendations.Add("Review and strengthen security policies");

        // The null-conditional comparison is false when EmailSecurity is null, so reports without
        // that section never get this recommendation. With the fixed score of 90, every report
        // that has the section does.
        if (report.EmailSecurity?.EncryptionScore < 95)
            recommendations.Add("Enhance email encryption implementation");

        return recommendations;
    }

    /// <summary>
    /// Returns one successful Login event two hours before now, attributed to the given user or to
    /// system when userId is null.
    /// </summary>
    private async Task<List<AuditEvent>> GetAuditEventsFromDatabaseAsync(string? userId, DateTime startDate, DateTime endDate, CancellationToken cancellationToken)
    {
        return new List<AuditEvent>
        {
            new()
            {
                UserId = userId ?? "system",
                EventType = "Login",
                Description = "User login attempt",
                Timestamp = DateTime.UtcNow.AddHours(-2),
                Success = true,
                Resource = "Mail Server"
            }
        };
    }

    /// <summary>
    /// Admin and Delete events count regardless of outcome, while Login events count only when they
    /// failed.
    /// </summary>
    private bool IsHighRiskEvent(AuditEvent auditEvent)
    {
        return auditEvent.EventType.Contains("Admin") ||
               auditEvent.EventType.Contains("Delete") ||
               (auditEvent.EventType.Contains("Login") && !auditEvent.Success);
    }

    /// <summary>
    /// Returns a single active email policy, and GenerateDataRetentionReportAsync computes
    /// compliance for that one Id.
    /// </summary>
    private async Task<List<DataRetentionPolicy>> GetDataRetentionPoliciesAsync(CancellationToken cancellationToken)
    {
        return new List<DataRetentionPolicy>
        {
            new()
            {
                Id = "email_retention",
                Name = "Email Retention Policy",
                DataType = "Email",
                RetentionPeriod = TimeSpan.FromDays(2555), // 7 years
                IsActive = true,
                CreatedAt = DateTime.UtcNow.AddMonths(-6)
            }
        };
    }

    /// <summary>
    /// Returns a constant byte count, independent of stored data.
    /// </summary>
    private async Task<long> CalculateTotalDataSizeAsync(CancellationToken cancellationToken)
    {
        return 536870912000; // 500GB example
    }

    private async Task<List<DataRetentionItem>> GetDataEligibleForDeletionAsync(CancellationToken cancellationToken)
    {
        return new List<DataRetentionItem>();
    }

    private async Task<List<DataRetentionItem>> GetRecentlyDeletedDataAsync(CancellationToken cancellationToken)
    {
        return new List<DataRetentionItem>();
    }

    /// <summary>
    /// Returns Compliant for any policy passed in.
    /// </summary>
    private async Task<RetentionComplianceStatus> CalculateRetentionComplianceAsync(DataRetentionPolicy policy, CancellationToken cancellationToken)
    {
        return RetentionComplianceStatus.Compliant;
    }

    private async Task<List<DataProcessingActivity>> GetDataProcessingActivitiesAsync(CancellationToken cancellationToken)
    {
        return new List<DataProcessingActivity>
        {
            new()
            {
                Id = "email_processing",
                Name = "Email Processing",
                Purpose = "Email communication and delivery",
                DataCategories = new List<string> { "Email addresses", "Message content" },
                LegalBasis = "Legitimate interest",
                RequiresConsent = false,
                LastReviewed = DateTime.UtcNow.AddDays(-30)
            }
        };
    }

    /// <summary>
    /// Produces one point per whole day of the range, with the start day included. The day count is
    /// truncated, so a ten-and-a-half-day range gives i from 0 to 10, eleven points scored 85 up to
    /// 90. An end before the start gives a negative count and an empty list.
    /// </summary>
    private async Task<List<ComplianceTrendPoint>> GetComplianceTrendAsync(TorroZo.Services.Obelisk.Monitoring.TimeRange timeRange, CancellationToken cancellationToken)
    {
        var trend = new List<ComplianceTrendPoint>();
        var days = (int)(timeRange.EndTime - timeRange.StartTime).TotalDays;

        for (int i = 0; i <= days; i++)
        {
            trend.Add(new ComplianceTrendPoint
            {
                Timestamp = timeRange.StartTime.AddDays(i),
                Score = 85 + (i * 0.5), // Slowly improving trend
                Category = "Overall"
            });
        }

        return trend;
    }

    /// <summary>
    /// Returns one fixed low-severity event an hour before now and ignores the range passed in.
    /// </summary>
    private async Task<List<ComplianceEvent>> GetRecentComplianceEventsAsync(TorroZo.Services.Obelisk.Monitoring.TimeRange timeRange, CancellationToken cancellationToken)
    {
        return new List<ComplianceEvent>
        {
            new()
            {
                Timestamp = DateTime.UtcNow.AddHours(-1),
                EventType = "Policy Update",
                Description = "Data retention policy updated",
                Severity = ComplianceViolationSeverity.Low
            }
        };
    }

    /// <summary>
    /// Returns an empty list whatever severity or period is asked for, so reports built through it
    /// carry no violations.
    /// </summary>
    private async Task<List<ComplianceViolation>> GetViolationsFromDatabaseAsync(ComplianceViolationSeverity severity, DateTime startDate, DateTime endDate, CancellationToken cancellationToken)
    {
        return new List<ComplianceViolation>();
    }

    /// <summary>
    /// Each next run is measured from now, not from any earlier run. An unrecognized frequency
    /// falls back to one day.
    /// </summary>
    private DateTime CalculateNextExecution(ScheduleFrequency frequency)
    {
        return frequency switch
        {
            ScheduleFrequency.Daily => DateTime.UtcNow.AddDays(1),
            ScheduleFrequency.Weekly => DateTime.UtcNow.AddDays(7),
            ScheduleFrequency.Monthly => DateTime.UtcNow.AddMonths(1),
            ScheduleFrequency.Quarterly => DateTime.UtcNow.AddMonths(3),
            ScheduleFrequency.Annually => DateTime.UtcNow.AddYears(1),
            _ => DateTime.UtcNow.AddDays(1)
        };
    }

    /// <summary>
    /// Writes only the header fields as label,value rows, UTF-8 encoded, with the score to two
    /// decimals.
    /// </summary>
    private async Task<byte[]> ExportToCsvAsync(ComplianceReport report, CancellationToken cancellationToken)
    {
        var csv = "Report ID," + report.Id + "\n";
        csv += $"Generated At,{report.GeneratedAt:yyyy-MM-dd HH:mm:ss}\n";
        csv += $"Period,{report.PeriodStart:yyyy-MM-dd} to {report.PeriodEnd:yyyy-MM-dd}\n";
        csv += $"Compliance Score,{report.ComplianceScore:F2}\n";
        csv += $"Status,{report.Status}\n";
        return Encoding.UTF8.GetBytes(csv);
    }

    /// <summary>
    /// Builds a minimal HTML page with the same five fields as the CSV export.
    /// </summary>
    private async Task<byte[]> ExportToHtmlAsync(ComplianceReport report, CancellationToken cancellationToken)
    {
        var html = "<html><body><h1>Compliance Report</h1>";
        html += "<p>Report ID: " + report.Id + "</p>";
        html += $"<p>Generated: {report.GeneratedAt:yyyy-MM-dd HH:mm:ss}</p>";
        html += $"<p>Period: {report.PeriodStart:yyyy-MM-dd} to {report.PeriodEnd:yyyy-MM-dd}</p>";
        html += $"<p>Score: {report.ComplianceScore:F2}</p>";
        html += $"<p>Status: {report.Status}</p>";
        html += "</body></html>";
        return Encoding.UTF8.GetBytes(html);
    }

    /// <summary>
    /// Produces a single UTF-8 text line naming the report Id.
    /// </summary>
    private async Task<byte[]> ExportToPdfAsync(ComplianceReport report, CancellationToken cancellationToken)
    {
        var pdf = $"PDF Compliance Report - {report.Id}";
        return Encoding.UTF8.GetBytes(pdf);
    }

    /// <summary>
    /// Produces a single UTF-8 text line naming the report Id, like the PDF export.
    /// </summary>
    private async Task<byte[]> ExportToExcelAsync(ComplianceReport report, CancellationToken cancellationToken)
    {
        var excel = $"Excel Compliance Report - {report.Id}";
        return Encoding.UTF8.GetBytes(excel);
    }

    /// <summary>
    /// Weighted sum: authentication success rate 40 percent, threat rate 40 percent, blocking 20
    /// percent.
    /// </summary>
    private double CalculateOverallSecurityScore(TorroZo.Services.Obelisk.Monitoring.SecurityMetrics monitoringMetrics)
    {
        // Calculate score based on monitoring metrics
        var authSuccessRate = monitoringMetrics.SuccessfulAuthentications + monitoringMetrics.AuthenticationFailures > 0
            ? (double)monitoringMetrics.SuccessfulAuthentications / (monitoringMetrics.SuccessfulAuthentications + monitoringMetrics.AuthenticationFailures) * 100
            : 100;

        // Each virus or spam detection takes two points off 100, floored at 0. For example, 5
        // viruses and 10 spam give 70.
        var threatRate = monitoringMetrics.VirusDetections == 0 && monitoringMetrics.SpamDetected == 0 ? 100 :
            Math.Max(0, 100 - ((monitoringMetrics.VirusDetections + monitoringMetrics.SpamDetected) * 2));

        // Each blocked connection takes a tenth of a point off 100, floored at 50. Using the
        // worked numbers, 200 blocked gives 80, and with a 90 success rate the total is 36 + 28 +
        // 16 = 80.
        var blockingEffectiveness = monitoringMetrics.BlockedConnections > 0 ? Math.Max(50, 100 - (monitoringMetrics.BlockedConnections * 0.1)) : 100;

        // Overall score based on multiple factors
        return (authSuccessRate * 0.4) + (threatRate * 0.4) + (blockingEffectiveness * 0.2);
    }
}
