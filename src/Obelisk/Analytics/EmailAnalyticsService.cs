/*
 * Counts email and security events per UTC day in memory, stores each event through DbCentre, and
 * serves dashboard, trend, report, search and compliance views. Both recording methods key their
 * dictionary by the UTC date in yyyy-MM-dd form. GetDashboardMetricsAsync and
 * GetSecurityMetricsAsync read the same keys, so their counts reflect only events recorded by this
 * instance. Most other figures, such as trends, queue size, uptime and search hits, come from
 * Random.Shared ranges or fixed lists rather than from stored events. Every public method catches
 * any exception, logs it and returns an empty or partly filled result instead of throwing.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Obelisk.Models;
using TorroZo.Data.Repositories;

namespace TorroZo.Services.Obelisk.Analytics;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

/// <summary>
/// The two dictionaries below are the only state. They live as long as the instance does, so each
/// instance keeps its own daily tallies, and a restart starts every count from nothing.
/// </summary>
public class EmailAnalyticsService(ILogger<EmailAnalyticsService> logger, DbCentre dbCentre) : IEmailAnalyticsService
{
    private readonly ILogger<EmailAnalyticsService> _logger = logger;
    private readonly DbCentre _dbCentre = dbCentre;
    /// <summary>
    /// Holds one entry per UTC day on which an email event was recorded. Entries are never removed,
    /// so the dictionary grows by one entry for each such day.
    /// </summary>
    private readonly ConcurrentDictionary<string, EmailMetrics> _dailyMetrics = new();
    /// <summary>
    /// Keyed the same way as the email tallies, with entries added only by
    /// RecordSecurityThreatAsync.
    /// </summary>
    private readonly ConcurrentDictionary<string, SecurityMetrics> _securityMetrics = new();

    public async Task RecordEmailMetricAsync(EmailMetricEvent emailEvent)
    {
        try
        {
            // Uses the UTC date rather than local time, so an event near local midnight may count
            // toward the neighbouring day's bucket, depending on the server's offset.
            var dateKey = DateTime.UtcNow.Date.ToString("yyyy-MM-dd");

            // ConcurrentDictionary runs these delegates outside its own locking. The add factory
            // may run more than once under contention, and only one result is kept. The update
            // delegate changes the existing object in place, so any protection for concurrent
            // UpdateWithEvent calls on the same day must come from EmailMetrics itself.
            _dailyMetrics.AddOrUpdate(dateKey, 
                _ => { var metrics = new EmailMetrics { Date = DateTime.UtcNow.Date }; metrics.UpdateWithEvent(emailEvent); return metrics; }, 
                (key, existing) =>
                {
                    existing.UpdateWithEvent(emailEvent);
                    return existing;
                });

            // The in-memory tally is updated before this insert. If the insert throws, today's
            // count still includes the event while no record is stored, and the catch below only
            // logs the error.
            var collection = _dbCentre.GetCollection<EmailMetricEvent>();
            var mongoQuery = new TorroZo.Restme.MongoDb.MongoQuery<EmailMetricEvent>(collection);
            await mongoQuery.InsertOneAsync(emailEvent);
            await UpdateDashboardMetricsAsync(emailEvent);
            
            _logger.LogInformation("Email metric recorded: {EventType}", emailEvent.EventType);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error recording email metric");
        }
    }

    public async Task RecordSecurityThreatAsync(SecurityThreatEvent threatEvent)
    {
        try
        {
            var dateKey = DateTime.UtcNow.Date.ToString("yyyy-MM-dd");

            // Same add-or-update pattern as the email tallies. The threat is folded into today's
            // SecurityMetrics object in place.
            _securityMetrics.AddOrUpdate(dateKey,
                _ => { var metrics = new SecurityMetrics { Date = DateTime.UtcNow.Date }; metrics.UpdateWithThreat(threatEvent); return metrics; },
                (key, existing) =>
                {
                    existing.UpdateWithThreat(threatEvent);
                    return existing;
                });

            // As with email events, the daily tally changes before the insert is attempted, so a
            // failed insert leaves the two out of step.
            var collection = _dbCentre.GetCollection<SecurityThreatEvent>();
            var mongoQuery = new TorroZo.Restme.MongoDb.MongoQuery<SecurityThreatEvent>(collection);
            await mongoQuery.InsertOneAsync(threatEvent);
            
            _logger.LogWarning("Security threat recorded: {ThreatType} - {Description}",
                threatEvent.ThreatType, threatEvent.Description);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error recording security threat");
        }
    }

    public async Task<DashboardMetrics> GetDashboardMetricsAsync()
    {
        try
        {
            var today = DateTime.UtcNow.Date;
            var dateKey = today.ToString("yyyy-MM-dd");

            // When nothing has been recorded today, a fresh object with only Date set is used, so
            // the dashboard gets default counts instead of a null reference. The object found is
            // the live shared instance and keeps changing as events arrive.
            var emailMetrics = _dailyMetrics.GetValueOrDefault(dateKey) ?? new EmailMetrics { Date = today };
            var securityMetrics = _securityMetrics.GetValueOrDefault(dateKey) ?? new SecurityMetrics { Date = today };

            // CurrentQueueSize, AverageProcessingTime and SystemUptime come from the helpers
            // below, which draw random values, so two calls differ even if no event arrives in
            // between.
            var dashboard = new DashboardMetrics
            {
                TodayEmailCount = emailMetrics.TotalEmails,
                TodaySpamCount = emailMetrics.SpamCount,
                TodayVirusCount = emailMetrics.VirusCount,
                TodayThreatCount = securityMetrics.TotalThreats,
                CurrentQueueSize = await GetCurrentQueueSizeAsync(),
                AverageProcessingTime = await GetAverageProcessingTimeAsync(),
                SystemUptime = GetSystemUptime(),
                LastUpdated = DateTime.UtcNow
            };

            return dashboard;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting dashboard metrics");
            // On failure only LastUpdated is filled in, so callers can still show when the attempt
            // was made.
            return new DashboardMetrics { LastUpdated = DateTime.UtcNow };
        }
    }

    public async Task<List<EmailVolumeTrend>> GetEmailVolumeTrendsAsync(DateTime startDate, DateTime endDate, 
        TrendGranularity granularity = TrendGranularity.Day)
    {
        try
        {
            // Adds one point per step from startDate through endDate, both ends included. Counts
            // fall in [50,200), [30,150) and [5,50), because Next excludes its upper bound. With
            // Day granularity, an end two days after a midnight start gives three points, and an
            // end before the start gives an empty list.
            var trends = new List<EmailVolumeTrend>();
            // startDate is used as given, time of day included, so every point keeps that time;
            // only GetSpamTrendsAsync truncates to dates.
            var current = startDate;

            while (current <= endDate)
            {
                trends.Add(new EmailVolumeTrend
                {
                    Timestamp = current,
                    InboundCount = Random.Shared.Next(50, 200),
                    OutboundCount = Random.Shared.Next(30, 150),
                    SpamCount = Random.Shared.Next(5, 50)
                });

                // Month uses AddMonths, which clamps to the month's last day. A start on day 31
                // becomes day 28 or 29 after February and stays on that day from then on. Any
                // value not listed steps by one day.
                current = granularity switch
                {
                    TrendGranularity.Hour => current.AddHours(1),
                    TrendGranularity.Day => current.AddDays(1),
                    TrendGranularity.Week => current.AddDays(7),
                    TrendGranularity.Month => current.AddMonths(1),
                    _ => current.AddDays(1)
                };
            }

            return trends;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting email volume trends");
            return new List<EmailVolumeTrend>();
        }
    }

    public async Task<List<SpamTrendData>> GetSpamTrendsAsync(DateTime startDate, DateTime endDate)
    {
        try
        {
            var trends = new List<SpamTrendData>();
            // Both ends are cut to their date, so a range inside a single day still yields one
            // entry.
            var current = startDate.Date;

            while (current <= endDate.Date)
            {
                // The three SpamTypes values are drawn separately from SpamCount, so they need not
                // add up to it.
                trends.Add(new SpamTrendData
                {
                    Date = current,
                    SpamCount = Random.Shared.Next(10, 100),
                    SpamTypes = new Dictionary<string, int>
                    {
                        ["Phishing"] = Random.Shared.Next(1, 20),
                        ["Malware"] = Random.Shared.Next(1, 15),
                        ["Commercial"] = Random.Shared.Next(5, 30)
                    }
                });

                current = current.AddDays(1);
            }

            return trends;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting spam trends");
            return new List<SpamTrendData>();
        }
    }

    public async Task<List<DomainStatistics>> GetTopDomainsAsync(DateTime startDate, DateTime endDate, int limit = 10)
    {
        try
        {
            // Take returns at most the four fixed entries. A limit above four returns all of them,
            // and zero or a negative limit returns an empty list.
            return new List<DomainStatistics>
            {
                new() { Domain = "gmail.com", EmailCount = 1250, SpamCount = 15, SpamPercentage = 1.2 },
                new() { Domain = "outlook.com", EmailCount = 890, SpamCount = 12, SpamPercentage = 1.3 },
                new() { Domain = "yahoo.com", EmailCount = 654, SpamCount = 8, SpamPercentage = 1.2 },
                new() { Domain = "company.com", EmailCount = 432, SpamCount = 2, SpamPercentage = 0.5 }
            }.Take(limit).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting top domains");
            return new List<DomainStatistics>();
        }
    }

    public async Task<SecurityMetrics> GetSecurityMetricsAsync(DateTime date)
    {
        try
        {
            // Only the calendar part of date goes into the key, so any time on that day finds the
            // same entry. Recording keys on the UTC date, so callers should pass a UTC date. The
            // returned object is the live dictionary entry and keeps changing as threats are
            // recorded.
            var dateKey = date.ToString("yyyy-MM-dd");
            return _securityMetrics.GetValueOrDefault(dateKey) ?? new SecurityMetrics { Date = date };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting security metrics");
            return new SecurityMetrics { Date = date };
        }
    }

    public async Task<List<SecurityThreatEvent>> GetRecentSecurityThreatsAsync(int hours = 24, int limit = 50)
    {
        try
        {
            // Builds at most ten entries whatever limit is. A negative hours value makes
            // Random.Next throw, which the catch turns into an empty list. A zero hours value
            // gives every entry the current time.
            var threats = new List<SecurityThreatEvent>();
            var cutoffTime = DateTime.UtcNow;

            for (int i = 0; i < Math.Min(limit, 10); i++)
            {
                threats.Add(new SecurityThreatEvent
                {
                    ThreatType = (ThreatType)(i % 4),
                    Severity = (ThreatSeverity)(i % 4),
                    Description = $"Simulated threat {i + 1}",
                    Timestamp = cutoffTime.AddHours(-Random.Shared.Next(0, hours)),
                    SourceIp = $"192.168.1.{Random.Shared.Next(1, 255)}",
                    WasBlocked = Random.Shared.Next(0, 2) == 1
                });
            }

            // Offsets are whole hours back from one captured instant. Sorting puts the newest
            // first, and entries with equal offsets keep their creation order.
            return threats.OrderByDescending(t => t.Timestamp).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting recent security threats");
            return new List<SecurityThreatEvent>();
        }
    }

    public async Task<SpamDetectionMetrics> GetSpamDetectionMetricsAsync(DateTime startDate, DateTime endDate)
    {
        try
        {
            // The same fixed figures come back for any date range.
            return new SpamDetectionMetrics
            {
                TotalEmailsProcessed = 5000,
                SpamDetected = 150,
                FalsePositives = 5,
                FalseNegatives = 8,
                Precision = 0.967,
                Recall = 0.949,
                Accuracy = 0.974,
                F1Score = 0.958
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting spam detection metrics");
            return new SpamDetectionMetrics();
        }
    }

    public async Task<PerformanceMetrics> GetPerformanceMetricsAsync()
    {
        try
        {
            // AverageProcessingTimeMs uses the same helper as the dashboard, in [100,1100). Memory
            // is a whole number in [500,2000), and CPU a double in [0,100).
            return new PerformanceMetrics
            {
                AverageProcessingTimeMs = await GetAverageProcessingTimeAsync(),
                ThroughputEmailsPerHour = Random.Shared.Next(500, 2000),
                SystemUptime = GetSystemUptime(),
                MemoryUsageMB = Random.Shared.Next(500, 2000),
                CpuUsagePercent = Random.Shared.NextDouble() * 100
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting performance metrics");
            return new PerformanceMetrics();
        }
    }

    public async Task<MailQueueStatus> GetMailQueueStatusAsync()
    {
        try
        {
            // Each figure is a separate draw, so ProcessingCount and FailedCount are not bounded
            // by TotalQueued.
            return new MailQueueStatus
            {
                TotalQueued = Random.Shared.Next(0, 100),
                ProcessingCount = Random.Shared.Next(0, 10),
                FailedCount = Random.Shared.Next(0, 5)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting mail queue status");
            return new MailQueueStatus();
        }
    }

    public async Task<EmailAnalyticsReport> GenerateAnalyticsReportAsync(DateTime startDate, DateTime endDate, string? domain = null)
    {
        try
        {
            var report = new EmailAnalyticsReport
            {
                StartDate = startDate,
                EndDate = endDate,
                Domain = domain,
                GeneratedAt = DateTime.UtcNow
            };

            // Both ends count, so equal dates give 1 and a one-day gap gives 2. TimeSpan.Days
            // truncates, so a gap of 1 day 23 hours also gives 2. When endDate precedes startDate,
            // days is zero or negative, and the multiplied totals below become zero or negative
            // too.
            var days = (endDate - startDate).Days + 1;

            // Each field is its own draw scaled by days. TotalEmails is therefore not the sum of
            // InboundEmails and OutboundEmails, and SpamCount need not stay below TotalEmails.
            report.EmailMetrics = new EmailMetrics
            {
                Date = startDate,
                TotalEmails = Random.Shared.Next(1000, 5000) * days,
                InboundEmails = Random.Shared.Next(600, 3000) * days,
                OutboundEmails = Random.Shared.Next(400, 2000) * days,
                SpamCount = Random.Shared.Next(50, 200) * days,
                VirusCount = Random.Shared.Next(5, 20) * days,
                AverageSize = Random.Shared.NextDouble() * 1000 + 500
            };

            report.SecurityMetrics = new SecurityMetrics
            {
                Date = startDate,
                TotalThreats = Random.Shared.Next(10, 50) * days,
                VirusCount = Random.Shared.Next(2, 10) * days,
                PhishingCount = Random.Shared.Next(3, 15) * days,
                MalwareCount = Random.Shared.Next(1, 8) * days,
                SuspiciousActivityCount = Random.Shared.Next(5, 20) * days
            };

            // These three calls catch their own exceptions. A failure inside them leaves an empty
            // or default part of the report instead of reaching the catch below and discarding the
            // whole report.
            report.PerformanceMetrics = await GetPerformanceMetricsAsync();
            report.TopDomains = await GetTopDomainsAsync(startDate, endDate, 10);
            report.SpamTrends = await GetSpamTrendsAsync(startDate, endDate);

            return report;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating analytics report");
            return new EmailAnalyticsReport { StartDate = startDate, EndDate = endDate, Domain = domain, GeneratedAt = DateTime.UtcNow };
        }
    }

    public async Task<ComplianceReport> GenerateComplianceReportAsync(ComplianceStandard standard, DateTime startDate, DateTime endDate)
    {
        try
        {
            var report = new ComplianceReport
            {
                Standard = standard,
                ReportPeriod = new DateRange(startDate, endDate),
                GeneratedAt = DateTime.UtcNow
            };

            // A standard with no case here gets an empty item list, not an error. Each generator
            // returns fixed items marked Compliant, whatever the period.
            report.ComplianceItems = standard switch
            {
                ComplianceStandard.GDPR => GenerateGdprComplianceItems(),
                ComplianceStandard.HIPAA => GenerateHipaaComplianceItems(),
                ComplianceStandard.SOX => GenerateSoxComplianceItems(),
                ComplianceStandard.PCI_DSS => GeneratePciComplianceItems(),
                _ => new List<ComplianceItem>()
            };

            return report;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating compliance report");
            return new ComplianceReport { Standard = standard, ReportPeriod = new DateRange(startDate, endDate), GeneratedAt = DateTime.UtcNow };
        }
    }

    public async Task<EmailSearchResults> SearchEmailsAsync(string query, DateTime startDate, DateTime endDate, 
        Dictionary<string, string>? filters, int pageSize = 20, int pageNumber = 1)
    {
        try
        {
            var results = new List<EmailSearchResult>();

            // Returns at most ten results whatever pageSize is. The query text only appears inside
            // each generated subject and does not select anything.
            for (int i = 0; i < Math.Min(pageSize, 10); i++)
            {
                results.Add(new EmailSearchResult
                {
                    Id = Guid.NewGuid().ToString(),
                    Subject = $"Email subject containing '{query}' - {i + 1}",
                    From = $"sender{i + 1}@example.com",
                    To = $"recipient{i + 1}@company.com",
                    Timestamp = DateTime.UtcNow.AddDays(-Random.Shared.Next(0, 30)),
                    Status = Random.Shared.Next(0, 2) == 1 ? "Delivered" : "Quarantined",
                    SecurityFlags = Random.Shared.Next(0, 3) == 1 ? new List<string> { "Spam Detected" } : new List<string>()
                });
            }

            return new EmailSearchResults
            {
                Results = results,
                TotalCount = Random.Shared.Next(50, 500),
                PageNumber = pageNumber,
                PageSize = pageSize,
                HasNextPage = pageNumber * pageSize < Random.Shared.Next(50, 500)
            };
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error searching emails");
            return new EmailSearchResults();
        }
    }

    // Helper methods
    private async Task UpdateDashboardMetricsAsync(EmailMetricEvent emailEvent)
    {
    }

    /// <summary>
    /// Whole number in [0,100), drawn anew on every dashboard call.
    /// </summary>
    private async Task<int> GetCurrentQueueSizeAsync()
    {
        return Random.Shared.Next(0, 100);
    }

    private async Task<double> GetAverageProcessingTimeAsync()
    {
        // NextDouble lies in [0,1), so the result lies in [100,1100).
        return Random.Shared.NextDouble() * 1000 + 100;
    }

    private TimeSpan GetSystemUptime()
    {
        // Whole days from 1 to 364, since Next excludes 365.
        return TimeSpan.FromDays(Random.Shared.Next(1, 365));
    }

    /// <summary>
    /// Each generator builds a new list on every call, so changes a caller makes to one report's
    /// items never reach a later report.
    /// </summary>
    private List<ComplianceItem> GenerateGdprComplianceItems()
    {
        return new List<ComplianceItem>
        {
            new() { Requirement = "Data Protection Impact Assessment", Status = ComplianceStatus.Compliant, Details = "DPIA completed and approved" },
            new() { Requirement = "Right to be Forgotten", Status = ComplianceStatus.Compliant, Details = "Data deletion procedures implemented" },
            new() { Requirement = "Data Breach Notification", Status = ComplianceStatus.Compliant, Details = "72-hour notification process in place" }
        };
    }

    private List<ComplianceItem> GenerateHipaaComplianceItems()
    {
        return new List<ComplianceItem>
        {
            new() { Requirement = "Administrative Safeguards", Status = ComplianceStatus.Compliant, Details = "Security officer appointed and trained" },
            new() { Requirement = "Physical Safeguards", Status = ComplianceStatus.Compliant, Details = "Access controls and encryption implemented" },
            new() { Requirement = "Technical Safeguards", Status = ComplianceStatus.Compliant, Details = "Audit logs and access controls active" }
        };
    }

    /// <summary>
    /// Returns two items, where the first two generators above return three each.
    /// </summary>
    private List<ComplianceItem> GenerateSoxComplianceItems()
    {
        return new List<ComplianceItem>
        {
            new() { Requirement = "Internal Controls", Status = ComplianceStatus.Compliant, Details = "IT controls documented and tested" },
            new() { Requirement = "Change Management", Status = ComplianceStatus.Compliant, Details = "All changes properly approved and documented" }
        };
    }

    /// <summary>
    /// Like the others, every item is fixed and marked Compliant, with no check against stored
    /// data.
    /// </summary>
    private List<ComplianceItem> GeneratePciComplianceItems()
    {
        return new List<ComplianceItem>
        {
            new() { Requirement = "Network Security", Status = ComplianceStatus.Compliant, Details = "Firewalls and network segmentation implemented" },
            new() { Requirement = "Data Encryption", Status = ComplianceStatus.Compliant, Details = "All cardholder data encrypted in transit and at rest" }
        };
    }
}
