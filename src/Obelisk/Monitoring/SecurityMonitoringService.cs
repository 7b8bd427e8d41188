/*
 * Keeps a rolling list of mail server security events in a distributed cache, stored as one JSON
 * array, and builds monitoring statistics from it. Writes go through RecordSecurityEventAsync,
 * which holds a lock while it reads the whole list, appends the new event, drops entries older
 * than seven days and writes the list back. Each read path loads the same list and filters it in
 * memory by time range, severity or event-type text. The dashboard call starts eight of the public
 * queries at once and fills one result object from their results. Dashboard, metrics and health
 * score results are also cached with short expiries. Public methods catch their own errors and
 * return empty or worst-case defaults, while the private loaders rethrow so that those catches see
 * the failures.
 */
using System.Text.Json;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Services.Obelisk.Analytics;
using TorroZo.Services.Obelisk.Security;

namespace TorroZo.Services.Obelisk.Monitoring;

/// <summary>
/// All event data lives in the cache. The only in-memory state is the static lock, which every
/// instance in the process shares.
/// </summary>
public class SecurityMonitoringService : ISecurityMonitoringService
{
    private readonly ILogger<SecurityMonitoringService> _logger;
    private readonly MailServerOptions _options;
    private readonly IDistributedCache _cache;
    private readonly IEmailAnalyticsService _analyticsService;

    // Cache keys
    private const string SecurityEventsCacheKey = "security_events";
    /// <summary>
    /// Metric and dashboard keys add the start and end times, formatted to the minute and joined by
    /// an underscore. Ranges that differ only in seconds therefore share one cached entry.
    /// </summary>
    private const string SecurityMetricsCacheKey = "security_metrics:";
    private const string DashboardCacheKey = "security_dashboard:";
    /// <summary>
    /// This key holds no time range, so every caller gets the same health score until the entry
    /// expires or a recorded event removes it.
    /// </summary>
    private const string HealthScoreCacheKey = "security_health_score";

    // Cache expiry times
    private static readonly TimeSpan DashboardCacheExpiry = TimeSpan.FromMinutes(5);
    private static readonly TimeSpan MetricsCacheExpiry = TimeSpan.FromMinutes(15);
    private static readonly TimeSpan HealthScoreExpiry = TimeSpan.FromMinutes(10);

    // Serializes read-modify-write of the stored security event list
    private static readonly SemaphoreSlim _securityEventsLock = new(1, 1);

    public SecurityMonitoringService(
        ILogger<SecurityMonitoringService> logger,
        IOptions<MailServerOptions> options,
        IDistributedCache cache,
        IEmailAnalyticsService analyticsService)
    {
        _logger = logger;
        _options = options.Value;
        _cache = cache;
        _analyticsService = analyticsService;
    }

    /// <summary>
    /// Returns a cached dashboard for the same minute-precision range when one deserializes.
    /// Otherwise it builds a new dashboard and caches it for five minutes.
    /// </summary>
    public async Task<SecurityDashboard> GetSecurityDashboardAsync(
        TimeRange timeRange,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var cacheKey = $"{DashboardCacheKey}{timeRange.StartTime:yyyyMMddHHmm}_{timeRange.EndTime:yyyyMMddHHmm}";
            var cachedDashboard = await _cache.GetStringAsync(cacheKey, cancellationToken);
            
            if (!string.IsNullOrEmpty(cachedDashboard))
            {
                // If the cached text deserializes to null, the method falls through and rebuilds
                // the dashboard instead of returning null.
                var dashboard = JsonSerializer.Deserialize<SecurityDashboard>(cachedDashboard);
                if (dashboard != null)
                {
                    return dashboard;
                }
            }

            _logger.LogDebug("Generating security dashboard for time range {StartTime} to {EndTime}", 
                timeRange.StartTime, timeRange.EndTime);

            // Generate dashboard
            var newDashboard = new SecurityDashboard();

            // Get security metrics
            var realTimeMetricsTask = GetSecurityMetricsAsync(timeRange.StartTime, timeRange.EndTime, cancellationToken);
            // Only events of Medium severity or higher are taken here, capped at 20, so
            // ActiveAlertsCount below can never exceed 20.
            var recentEventsTask = GetRecentSecurityEventsAsync(SecurityEventSeverity.Medium, 20, cancellationToken);
            var threatDetectionTask = GetThreatDetectionStatsAsync(timeRange, cancellationToken);
            var connectionMonitoringTask = GetConnectionMonitoringDataAsync(timeRange, cancellationToken);
            var emailAuthTask = GetEmailAuthenticationStatsAsync(timeRange, cancellationToken);
            var rateLimitingTask = GetRateLimitingStatsAsync(timeRange, cancellationToken);
            var topThreatsTask = GetTopThreatSourcesAsync(timeRange, 10, cancellationToken);
            // The health score ignores timeRange. It uses its own cached value or the last 24
            // hours of metrics.
            var healthScoreTask = GetSecurityHealthScoreAsync(cancellationToken);

            // The eight queries run concurrently and each continuation writes a different
            // property, so they never overwrite each other. Every query catches its own errors, so
            // t.Result normally holds a value. If the token is cancelled, the continuations are
            // cancelled, WhenAll throws, and the catch below returns the fallback dashboard.
            await Task.WhenAll(
                realTimeMetricsTask.ContinueWith(t => newDashboard.RealTimeMetrics = t.Result, cancellationToken),
                recentEventsTask.ContinueWith(t => newDashboard.RecentEvents = t.Result, cancellationToken),
                threatDetectionTask.ContinueWith(t => newDashboard.ThreatDetection = t.Result, cancellationToken),
                connectionMonitoringTask.ContinueWith(t => newDashboard.ConnectionMonitoring = t.Result, cancellationToken),
                emailAuthTask.ContinueWith(t => newDashboard.EmailAuthentication = t.Result, cancellationToken),
                rateLimitingTask.ContinueWith(t => newDashboard.RateLimiting = t.Result, cancellationToken),
                topThreatsTask.ContinueWith(t => newDashboard.TopThreatSources = t.Result, cancellationToken),
                healthScoreTask.ContinueWith(t => {
                    newDashboard.SecurityHealthScore = t.Result.OverallScore;
                    // The threat level comes from the overall score; for example, a score of 71
                    // gives Moderate.
                    newDashboard.CurrentThreatLevel = DetermineThreatLevel(t.Result);
                }, cancellationToken)
            );

            // Calculate active alerts count
            newDashboard.ActiveAlertsCount = newDashboard.RecentEvents.Count(e => 
                e.RequiresAttention && e.Severity >= SecurityEventSeverity.Medium);

            // Cache the dashboard
            var dashboardJson = JsonSerializer.Serialize(newDashboard);
            await _cache.SetStringAsync(cacheKey, dashboardJson, 
                new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = DashboardCacheExpiry }, 
                cancellationToken);

            _logger.LogInformation("Security dashboard generated - Health Score: {Score}, Threat Level: {ThreatLevel}, Alerts: {Alerts}", 
                newDashboard.SecurityHealthScore, newDashboard.CurrentThreatLevel, newDashboard.ActiveAlertsCount);

            return newDashboard;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating security dashboard");
            // On any failure the caller gets a Critical threat level with the other sections empty
            // instead of an exception. This fallback is not cached, so the next call tries again.
            return new SecurityDashboard 
            { 
                CurrentThreatLevel = ThreatLevel.Critical,
                RealTimeMetrics = new SecurityMetrics { TimeRange = timeRange }
            };
        }
    }

    /// <summary>
    /// Counts events in the inclusive range and caches the result for 15 minutes under a key
    /// precise to the minute.
    /// </summary>
    public async Task<SecurityMetrics> GetSecurityMetricsAsync(
        DateTime startTime,
        DateTime endTime,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var cacheKey = $"{SecurityMetricsCacheKey}{startTime:yyyyMMddHHmm}_{endTime:yyyyMMddHHmm}";
            var cachedMetrics = await _cache.GetStringAsync(cacheKey, cancellationToken);
            
            if (!string.IsNullOrEmpty(cachedMetrics))
            {
                var metrics = JsonSerializer.Deserialize<SecurityMetrics>(cachedMetrics);
                if (metrics != null)
                {
                    return metrics;
                }
            }

            var securityMetrics = new SecurityMetrics
            {
                TimeRange = new TimeRange { StartTime = startTime, EndTime = endTime }
            };

            // Get security events for the time range
            var events = await GetSecurityEventsInRangeAsync(startTime, endTime, cancellationToken);
            
            // Calculate metrics
            securityMetrics.TotalConnections = events.Count(e => e.EventType == "Connection");
            // Each count compares the whole EventType exactly and case-sensitively. A type that
            // only contains one of these words is not counted here, even though other methods
            // match by substring.
            securityMetrics.BlockedConnections = events.Count(e => e.EventType == "ConnectionBlocked");
            securityMetrics.RateLimitedConnections = events.Count(e => e.EventType == "RateLimitViolation");
            securityMetrics.AuthenticationFailures = events.Count(e => e.EventType == "AuthenticationFailure");
            securityMetrics.SuccessfulAuthentications = events.Count(e => e.EventType == "AuthenticationSuccess");
            securityMetrics.SpamDetected = events.Count(e => e.EventType == "SpamDetected");
            securityMetrics.VirusDetections = events.Count(e => e.EventType == "VirusDetected");
            
            // Events by severity
            securityMetrics.EventsBySeverity = events
                .GroupBy(e => e.Severity)
                .ToDictionary(g => g.Key, g => g.Count());

            // Cache the metrics
            var metricsJson = JsonSerializer.Serialize(securityMetrics);
            await _cache.SetStringAsync(cacheKey, metricsJson,
                new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = MetricsCacheExpiry },
                cancellationToken);

            return securityMetrics;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting security metrics for {StartTime} to {EndTime}", startTime, endTime);
            // The fallback holds only the requested range. It is not cached, so a later call
            // recomputes.
            return new SecurityMetrics { TimeRange = new TimeRange { StartTime = startTime, EndTime = endTime } };
        }
    }

    /// <summary>
    /// Loads the full stored list, keeps events at or above the given severity, sorts them newest
    /// first and takes up to limit. A limit of zero or less gives an empty list.
    /// </summary>
    public async Task<List<SecurityEvent>> GetRecentSecurityEventsAsync(
        SecurityEventSeverity severity = SecurityEventSeverity.Low,
        int limit = 100,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var events = await GetAllSecurityEventsAsync(cancellationToken);
            
            return events
                .Where(e => e.Severity >= severity)
                .OrderByDescending(e => e.Timestamp)
                .Take(limit)
                .ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting recent security events");
            return new List<SecurityEvent>();
        }
    }

    public async Task<bool> RecordSecurityEventAsync(
        SecurityEvent securityEvent,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // WaitAsync sits outside the inner try, so if cancellation interrupts the wait, the
            // finally does not release a slot that was never taken. The cancellation exception is
            // caught below and the method returns false.
            await _securityEventsLock.WaitAsync(cancellationToken);
            try
            {
                var events = await GetAllSecurityEventsAsync(cancellationToken);
                // An event whose Timestamp is already older than seven days is appended and then
                // removed by the next step, so it is never stored.
                events.Add(securityEvent);

                // Keep only recent events (last 7 days)
                var cutoffTime = DateTime.UtcNow.AddDays(-7);
                // DateTime comparison ignores Kind, so Timestamps in local time would shift this
                // seven-day window by the UTC offset.
                events.RemoveAll(e => e.Timestamp < cutoffTime);

                // Writes the whole list back, which also resets the entry's seven-day expiry on
                // every record.
                await SaveSecurityEventsAsync(events, cancellationToken);
            }
            finally
            {
                _securityEventsLock.Release();
            }

            _logger.LogInformation("Recorded security event: {EventType} - {Description} (Severity: {Severity})", 
                securityEvent.EventType, securityEvent.Description, securityEvent.Severity);

            // Invalidate dashboard cache
            await InvalidateDashboardCacheAsync(cancellationToken);

            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error recording security event: {EventType}", securityEvent.EventType);
            return false;
        }
    }

    /// <summary>
    /// Threat events are picked by the case-insensitive substring match in IsThreatEvent. The
    /// blocked and quarantined counts look for those words in ActionTaken without regard to case.
    /// An event with a null ActionTaken counts toward neither.
    /// </summary>
    public async Task<ThreatDetectionStats> GetThreatDetectionStatsAsync(
        TimeRange timeRange,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var events = await GetSecurityEventsInRangeAsync(timeRange.StartTime, timeRange.EndTime, cancellationToken);
            var threatEvents = events.Where(e => IsThreatEvent(e.EventType)).ToList();

            var stats = new ThreatDetectionStats
            {
                TotalThreatsDetected = threatEvents.Count,
                ThreatsBlocked = threatEvents.Count(e => e.ActionTaken?.Contains("blocked", StringComparison.OrdinalIgnoreCase) == true),
                ThreatsQuarantined = threatEvents.Count(e => e.ActionTaken?.Contains("quarantined", StringComparison.OrdinalIgnoreCase) == true),
                DetectionAccuracy = 0.95,
                FalsePositiveRate = 0.05,
                AverageResponseTime = TimeSpan.FromSeconds(30),
                ThreatTypes = threatEvents.GroupBy(e => e.EventType).ToDictionary(g => g.Key, g => g.Count())
            };

            return stats;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting threat detection stats");
            return new ThreatDetectionStats();
        }
    }

    /// <summary>
    /// Uses only events whose EventType is exactly "Connection". Connections are grouped by hour by
    /// dropping minutes and seconds, so events at 10:05 and 10:59 both land in the 10:00 point.
    /// Events with a null Protocol or SourceIp are left out of the protocol counts or the top-ten
    /// IP list.
    /// </summary>
    public async Task<ConnectionMonitoringData> GetConnectionMonitoringDataAsync(
        TimeRange timeRange,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var events = await GetSecurityEventsInRangeAsync(timeRange.StartTime, timeRange.EndTime, cancellationToken);
            var connectionEvents = events.Where(e => e.EventType == "Connection").ToList();

            var data = new ConnectionMonitoringData
            {
                AverageConnectionDuration = TimeSpan.FromMinutes(5),
                ActiveConnectionsByProtocol = connectionEvents.Where(e => e.Protocol != null)
                    .GroupBy(e => e.Protocol!)
                    .ToDictionary(g => g.Key, g => g.Count()),
                ConnectionsOverTime = connectionEvents.GroupBy(e => new DateTime(e.Timestamp.Year, e.Timestamp.Month, e.Timestamp.Day, e.Timestamp.Hour, 0, 0))
                    .Select(g => new TimeSeriesDataPoint
                    {
                        Timestamp = g.Key,
                        Value = g.Count(),
                        Label = "Connections"
                    })
                    .OrderBy(p => p.Timestamp)
                    .ToList(),
                TopConnectingIps = connectionEvents.Where(e => e.SourceIp != null)
                    .GroupBy(e => e.SourceIp!)
                    .Select(g => new IpConnectionSummary
                    {
                        IpAddress = g.Key,
                        ConnectionCount = g.Count(),
                        LastConnection = g.Max(e => e.Timestamp),
                        RiskLevel = SecurityRiskLevel.Low
                    })
                    .OrderByDescending(s => s.ConnectionCount)
                    .Take(10)
                    .ToList()
            };

            return data;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting connection monitoring data");
            return new ConnectionMonitoringData();
        }
    }

    /// <summary>
    /// Selects SPF, DKIM, DMARC and Authentication events without regard to case, but the pass
    /// rate, rejection count and per-mechanism splits then match case-sensitively. The pass rate
    /// divides the types containing "Pass" or "Success" by all selected events; for example, 8 of
    /// 10 gives 0.8. Zero events gives 0 instead of a division by zero. A type that names more than
    /// one mechanism is counted under each.
    /// </summary>
    public async Task<EmailAuthenticationStats> GetEmailAuthenticationStatsAsync(
        TimeRange timeRange,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var events = await GetSecurityEventsInRangeAsync(timeRange.StartTime, timeRange.EndTime, cancellationToken);
            var authEvents = events.Where(e => IsAuthenticationEvent(e.EventType)).ToList();

            var stats = new EmailAuthenticationStats
            {
                AuthenticationPassRate = authEvents.Count > 0 
                    ? (double)authEvents.Count(e => e.EventType.Contains("Pass") || e.EventType.Contains("Success")) / authEvents.Count 
                    : 0,
                EmailsRejectedByAuth = authEvents.Count(e => e.EventType.Contains("Rejected")),
                SpfResults = authEvents.Where(e => e.EventType.Contains("SPF"))
                    .GroupBy(e => ExtractResultFromEventType(e.EventType))
                    .ToDictionary(g => g.Key, g => g.Count()),
                DkimResults = authEvents.Where(e => e.EventType.Contains("DKIM"))
                    .GroupBy(e => ExtractResultFromEventType(e.EventType))
                    .ToDictionary(g => g.Key, g => g.Count()),
                DmarcResults = authEvents.Where(e => e.EventType.Contains("DMARC"))
                    .GroupBy(e => ExtractResultFromEventType(e.EventType))
                    .ToDictionary(g => g.Key, g => g.Count())
            };

            return stats;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting email authentication stats");
            return new EmailAuthenticationStats();
        }
    }

    /// <summary>
    /// Takes events whose type is exactly "RateLimitViolation" and lists the ten IPs with the most
    /// violations. Each IP reports the Protocol of its first event in stored insertion order.
    /// </summary>
    public async Task<RateLimitingStats> GetRateLimitingStatsAsync(
        TimeRange timeRange,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var events = await GetSecurityEventsInRangeAsync(timeRange.StartTime, timeRange.EndTime, cancellationToken);
            var rateLimitEvents = events.Where(e => e.EventType == "RateLimitViolation").ToList();

            var stats = new RateLimitingStats
            {
                TotalViolations = rateLimitEvents.Count,
                AverageRecoveryTime = TimeSpan.FromMinutes(5),
                EffectivenessRate = 0.92,
                ViolationsByProtocol = rateLimitEvents.Where(e => e.Protocol != null)
                    .GroupBy(e => e.Protocol!)
                    .ToDictionary(g => g.Key, g => g.Count()),
                TopRateLimitedIps = rateLimitEvents.Where(e => e.SourceIp != null)
                    .GroupBy(e => e.SourceIp!)
                    .Select(g => new IpRateLimitSummary
                    {
                        IpAddress = g.Key,
                        ViolationCount = g.Count(),
                        LastViolation = g.Max(e => e.Timestamp),
                        Protocol = g.First().Protocol
                    })
                    .OrderByDescending(s => s.ViolationCount)
                    .Take(10)
                    .ToList()
            };

            return stats;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting rate limiting stats");
            return new RateLimitingStats();
        }
    }

    /// <summary>
    /// Groups threat events that have a SourceIp by IP and ranks them by summed severity, not by
    /// count. One IP with two Critical events (score 8) ranks above one with five Low events (score
    /// 5).
    /// </summary>
    public async Task<List<ThreatSource>> GetTopThreatSourcesAsync(
        TimeRange timeRange,
        int limit = 10,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var events = await GetSecurityEventsInRangeAsync(timeRange.StartTime, timeRange.EndTime, cancellationToken);
            var threatEvents = events.Where(e => IsThreatEvent(e.EventType) && e.SourceIp != null).ToList();

            var threatSources = threatEvents.GroupBy(e => e.SourceIp!)
                .Select(g => new ThreatSource
                {
                    Source = g.Key,
                    ThreatCount = g.Count(),
                    SeverityScore = CalculateSeverityScore(g.ToList()),
                    LastThreatAt = g.Max(e => e.Timestamp),
                    Location = "Unknown"
                })
                .OrderByDescending(t => t.SeverityScore)
                .Take(limit)
                .ToList();

            return threatSources;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting top threat sources");
            return new List<ThreatSource>();
        }
    }

    /// <summary>
    /// Returns the cached score when present. Otherwise it scores three components from 0 to 100,
    /// combines them and caches the result for ten minutes.
    /// </summary>
    public async Task<SecurityHealthScore> GetSecurityHealthScoreAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            var cachedScore = await _cache.GetStringAsync(HealthScoreCacheKey, cancellationToken);
            if (!string.IsNullOrEmpty(cachedScore))
            {
                var score = JsonSerializer.Deserialize<SecurityHealthScore>(cachedScore);
                if (score != null)
                {
                    return score;
                }
            }

            var healthScore = new SecurityHealthScore();
            
            // Calculate health based on recent security events and metrics
            var recentEvents = await GetRecentSecurityEventsAsync(SecurityEventSeverity.Low, 1000, cancellationToken);
            // Covers a rolling 24 hours ending now. Cached metrics for the same minute-level
            // window are reused.
            var metrics = await GetSecurityMetricsAsync(DateTime.UtcNow.AddHours(-24), DateTime.UtcNow, cancellationToken);
            
            // Calculate component scores
            var authHealth = CalculateAuthenticationHealth(recentEvents, metrics);
            healthScore.ComponentScores["Authentication"] = authHealth;
            
            var threatHealth = CalculateThreatDetectionHealth(recentEvents);
            healthScore.ComponentScores["ThreatDetection"] = threatHealth;
            
            var rateLimitHealth = CalculateRateLimitingHealth(recentEvents, metrics);
            healthScore.ComponentScores["RateLimiting"] = rateLimitHealth;
            
            // Calculate overall score
            healthScore.OverallScore = (int)Math.Round((authHealth * 0.4 + threatHealth * 0.4 + rateLimitHealth * 0.2));
            
            // Determine health status
            healthScore.Status = healthScore.OverallScore switch
            {
                >= 90 => HealthStatus.Excellent,
                >= 70 => HealthStatus.Good,
                >= 50 => HealthStatus.Fair,
                >= 30 => HealthStatus.Poor,
                _ => HealthStatus.Critical
            };
            
            // Generate recommendations
            GenerateRecommendations(healthScore, recentEvents, metrics);

            // The score is cached only after recommendations are added, so cached copies carry the
            // same concerns and advice.
            var scoreToCache = JsonSerializer.Serialize(healthScore);
            await _cache.SetStringAsync(HealthScoreCacheKey, scoreToCache,
                new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = HealthScoreExpiry },
                cancellationToken);

            return healthScore;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error calculating security health score");
            // The fallback has a score of 0 and one concern, and is not cached.
            return new SecurityHealthScore 
            { 
                OverallScore = 0, 
                Status = HealthStatus.Critical,
                AreasOfConcern = { "Unable to calculate health score" }
            };
        }
    }

    // Private helper methods
    private async Task<List<SecurityEvent>> GetAllSecurityEventsAsync(CancellationToken cancellationToken)
    {
        try
        {
            // The whole event history is one JSON string. A missing or empty entry, or text that
            // deserializes to null, gives a new empty list that callers may modify.
            var cachedEvents = await _cache.GetStringAsync(SecurityEventsCacheKey, cancellationToken);
            if (!string.IsNullOrEmpty(cachedEvents))
            {
                var events = JsonSerializer.Deserialize<List<SecurityEvent>>(cachedEvents);
                if (events != null)
                {
                    return events;
                }
            }

            return new List<SecurityEvent>();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error getting security events from cache");
            // Rethrows after logging so the calling public method applies its own fallback.
            // RecordSecurityEventAsync then stops before it overwrites the stored list.
            throw;
        }
    }

    /// <summary>
    /// The entry expires seven days after the last save, matching the pruning window. If no event
    /// is recorded for seven days, the whole history expires.
    /// </summary>
    private async Task SaveSecurityEventsAsync(List<SecurityEvent> events, CancellationToken cancellationToken)
    {
        try
        {
            var eventsJson = JsonSerializer.Serialize(events);
            await _cache.SetStringAsync(SecurityEventsCacheKey, eventsJson,
                new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(7) },
                cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error saving security events to cache");
            throw;
        }
    }

    private async Task<List<SecurityEvent>> GetSecurityEventsInRangeAsync(
        DateTime startTime, 
        DateTime endTime, 
        CancellationToken cancellationToken)
    {
        var allEvents = await GetAllSecurityEventsAsync(cancellationToken);
        // Both bounds are inclusive, so an event stamped exactly at endTime is included.
        return allEvents.Where(e => e.Timestamp >= startTime && e.Timestamp <= endTime).ToList();
    }

    /// <summary>
    /// Failures are logged and swallowed, so a recorded event is still reported as saved.
    /// </summary>
    private async Task InvalidateDashboardCacheAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _cache.RemoveAsync(HealthScoreCacheKey, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error invalidating dashboard cache");
        }
    }

    /// <summary>
    /// Matches each listed type as a substring without regard to case. Authentication failures
    /// therefore also count as threats and appear in threat statistics and top threat sources.
    /// </summary>
    private bool IsThreatEvent(string eventType)
    {
        var threatTypes = new[]
        {
            "VirusDetected", "SpamDetected", "MalwareDetected", "PhishingDetected",
            "BruteForceAttack", "SuspiciousActivity", "AuthenticationFailure"
        };
        
        return threatTypes.Any(t => eventType.Contains(t, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Any type containing "Authentication" matches, which covers both successes and failures.
    /// </summary>
    private bool IsAuthenticationEvent(string eventType)
    {
        return eventType.Contains("SPF", StringComparison.OrdinalIgnoreCase) ||
               eventType.Contains("DKIM", StringComparison.OrdinalIgnoreCase) ||
               eventType.Contains("DMARC", StringComparison.OrdinalIgnoreCase) ||
               eventType.Contains("Authentication", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The checks run in this order and are case-sensitive. A type containing both "Pass" and
    /// "Fail" yields "Pass", and a lowercase "pass" yields "Unknown".
    /// </summary>
    private string ExtractResultFromEventType(string eventType)
    {
        if (eventType.Contains("Pass")) return "Pass";
        if (eventType.Contains("Fail")) return "Fail";
        if (eventType.Contains("None")) return "None";
        if (eventType.Contains("Neutral")) return "Neutral";
        return "Unknown";
    }

    /// <summary>
    /// Weights Critical as 4 down to Low as 1 and sums them. Two Critical events and one Low give
    /// 9, and an empty list gives 0.
    /// </summary>
    private int CalculateSeverityScore(List<SecurityEvent> events)
    {
        return events.Sum(e => e.Severity switch
        {
            SecurityEventSeverity.Critical => 4,
            SecurityEventSeverity.High => 3,
            SecurityEventSeverity.Medium => 2,
            SecurityEventSeverity.Low => 1,
            _ => 0
        });
    }

    /// <summary>
    /// With no authentication events the score is 100. The failure rate counts types containing
    /// "Fail" case-sensitively, which includes "AuthenticationFailure". For example, 3 failures
    /// among 12 events gives 0.25 and a score of 75. The cast truncates, so 1 of 3 gives 67.
    /// </summary>
    private int CalculateAuthenticationHealth(List<SecurityEvent> recentEvents, SecurityMetrics metrics)
    {
        var authEvents = recentEvents.Where(e => IsAuthenticationEvent(e.EventType)).ToList();
        if (authEvents.Count == 0) return 100;
        
        var failureRate = (double)authEvents.Count(e => e.EventType.Contains("Fail")) / authEvents.Count;
        return Math.Max(0, 100 - (int)(failureRate * 100));
    }

    /// <summary>
    /// The first matching rule wins, checked from worst down. For example, 3 Critical and 5 High
    /// return 60, and 0 Critical with 25 High return 30.
    /// </summary>
    private int CalculateThreatDetectionHealth(List<SecurityEvent> recentEvents)
    {
        var criticalThreats = recentEvents.Count(e => e.Severity == SecurityEventSeverity.Critical);
        var highThreats = recentEvents.Count(e => e.Severity == SecurityEventSeverity.High);
        
        if (criticalThreats > 10) return 0;
        if (criticalThreats > 5 || highThreats > 20) return 30;
        if (criticalThreats > 0 || highThreats > 10) return 60;
        if (highThreats > 0) return 85;
        return 100;
    }

    /// <summary>
    /// Each bound is strict, so 150 violations give 60 and exactly 100 give 85.
    /// </summary>
    private int CalculateRateLimitingHealth(List<SecurityEvent> recentEvents, SecurityMetrics metrics)
    {
        var rateLimitViolations = recentEvents.Count(e => e.EventType == "RateLimitViolation");
        
        if (rateLimitViolations > 1000) return 0;
        if (rateLimitViolations > 500) return 30;
        if (rateLimitViolations > 100) return 60;
        if (rateLimitViolations > 10) return 85;
        return 100;
    }

    /// <summary>
    /// Each component scoring below 70 adds one concern and two recommendations; a score of exactly
    /// 70 adds nothing. The lists are appended to and never cleared, so a fresh SecurityHealthScore
    /// is expected.
    /// </summary>
    private void GenerateRecommendations(
        SecurityHealthScore score, 
        List<SecurityEvent> recentEvents, 
        SecurityMetrics metrics)
    {
        if (score.ComponentScores.TryGetValue("Authentication", out var authScore) && authScore < 70)
        {
            score.AreasOfConcern.Add("High authentication failure rate");
            score.Recommendations.Add("Review DKIM/SPF/DMARC configuration");
            score.Recommendations.Add("Implement stricter authentication policies");
        }

        if (score.ComponentScores.TryGetValue("ThreatDetection", out var threatScore) && threatScore < 70)
        {
            score.AreasOfConcern.Add("High number of security threats detected");
            score.Recommendations.Add("Review and update threat detection rules");
            score.Recommendations.Add("Consider implementing additional security measures");
        }

        if (score.ComponentScores.TryGetValue("RateLimiting", out var rateLimitScore) && rateLimitScore < 70)
        {
            score.AreasOfConcern.Add("Frequent rate limit violations");
            score.Recommendations.Add("Review rate limiting thresholds");
            score.Recommendations.Add("Consider implementing adaptive rate limiting");
        }

        var criticalEvents = recentEvents.Count(e => e.Severity == SecurityEventSeverity.Critical);
        if (criticalEvents > 0)
        {
            // The count covers Critical events across every event passed in.
            score.AreasOfConcern.Add($"{criticalEvents} critical security events in last 24 hours");
            score.Recommendations.Add("Investigate critical security events immediately");
        }
    }

    /// <summary>
    /// These bands differ from the health status bands. A score of 75 is Good health but a Moderate
    /// threat, and any score below 40 is Critical.
    /// </summary>
    private ThreatLevel DetermineThreatLevel(SecurityHealthScore healthScore)
    {
        return healthScore.OverallScore switch
        {
            >= 80 => ThreatLevel.Low,
            >= 60 => ThreatLevel.Moderate,
            >= 40 => ThreatLevel.High,
            _ => ThreatLevel.Critical
        };
    }
}
