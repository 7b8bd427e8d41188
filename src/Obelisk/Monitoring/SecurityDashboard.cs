using TorroZo.Services.Obelisk.Security;

namespace TorroZo.Services.Obelisk.Monitoring;

/// <summary>
/// Security dashboard data aggregating all security metrics and statistics
/// </summary>
public class SecurityDashboard
{
    /// <summary>
    /// Overall security health score (0-100, higher is better)
    /// </summary>
    public int SecurityHealthScore { get; set; }
    
    /// <summary>
    /// Current security threat level
    /// </summary>
    public ThreatLevel CurrentThreatLevel { get; set; }
    
    /// <summary>
    /// Number of active security alerts
    /// </summary>
    public int ActiveAlertsCount { get; set; }
    
    /// <summary>
    /// Real-time security metrics
    /// </summary>
    public SecurityMetrics RealTimeMetrics { get; set; } = new();
    
    /// <summary>
    /// Recent critical security events
    /// </summary>
    public List<SecurityEvent> RecentEvents { get; set; } = new();
    
    /// <summary>
    /// Threat detection statistics
    /// </summary>
    public ThreatDetectionStats ThreatDetection { get; set; } = new();
    
    /// <summary>
    /// Connection monitoring data
    /// </summary>
    public ConnectionMonitoringData ConnectionMonitoring { get; set; } = new();
    
    /// <summary>
    /// Email authentication (SPF/DKIM/DMARC) statistics
    /// </summary>
    public EmailAuthenticationStats EmailAuthentication { get; set; } = new();
    
    /// <summary>
    /// Rate limiting statistics
    /// </summary>
    public RateLimitingStats RateLimiting { get; set; } = new();
    
    /// <summary>
    /// Top threat sources (IPs, domains, etc.)
    /// </summary>
    public List<ThreatSource> TopThreatSources { get; set; } = new();
    
    /// <summary>
    /// Dashboard timestamp
    /// </summary>
    public DateTime GeneratedAt { get; set; } = DateTime.UtcNow;
}

/// <summary>
/// Real-time security metrics
/// </summary>
public class SecurityMetrics
{
    /// <summary>
    /// Total connections in the monitoring period
    /// </summary>
    public long TotalConnections { get; set; }
    
    /// <summary>
    /// Blocked connections
    /// </summary>
    public long BlockedConnections { get; set; }
    
    /// <summary>
    /// Rate-limited connections
    /// </summary>
    public long RateLimitedConnections { get; set; }
    
    /// <summary>
    /// Authentication failures
    /// </summary>
    public long AuthenticationFailures { get; set; }
    
    /// <summary>
    /// Successful authentications
    /// </summary>
    public long SuccessfulAuthentications { get; set; }
    
    /// <summary>
    /// Spam emails detected
    /// </summary>
    public long SpamDetected { get; set; }
    
    /// <summary>
    /// Virus/malware detections
    /// </summary>
    public long VirusDetections { get; set; }
    
    /// <summary>
    /// Security events by severity
    /// </summary>
    public Dictionary<SecurityEventSeverity, int> EventsBySeverity { get; set; } = new();
    
    /// <summary>
    /// Time period for these metrics
    /// </summary>
    public TimeRange TimeRange { get; set; } = new();
}

/// <summary>
/// Threat detection statistics
/// </summary>
public class ThreatDetectionStats
{
    /// <summary>
    /// Total threats detected
    /// </summary>
    public long TotalThreatsDetected { get; set; }
    
    /// <summary>
    /// Threats blocked
    /// </summary>
    public long ThreatsBlocked { get; set; }
    
    /// <summary>
    /// Threats quarantined
    /// </summary>
    public long ThreatsQuarantined { get; set; }
    
    /// <summary>
    /// Threat types breakdown
    /// </summary>
    public Dictionary<string, int> ThreatTypes { get; set; } = new();
    
    /// <summary>
    /// False positive rate
    /// </summary>
    public double FalsePositiveRate { get; set; }
    
    /// <summary>
    /// Detection accuracy percentage
    /// </summary>
    public double DetectionAccuracy { get; set; }
    
    /// <summary>
    /// Average response time
    /// </summary>
    public TimeSpan AverageResponseTime { get; set; }
}

/// <summary>
/// Rate limiting statistics
/// </summary>
public class RateLimitingStats
{
    /// <summary>
    /// Total rate limit violations
    /// </summary>
    public long TotalViolations { get; set; }
    
    /// <summary>
    /// Violations by protocol
    /// </summary>
    public Dictionary<string, int> ViolationsByProtocol { get; set; } = new();
    
    /// <summary>
    /// Most rate-limited IPs
    /// </summary>
    public List<IpRateLimitSummary> TopRateLimitedIps { get; set; } = new();
    
    /// <summary>
    /// Average time to recover from rate limiting
    /// </summary>
    public TimeSpan AverageRecoveryTime { get; set; }
    
    /// <summary>
    /// Rate limiting effectiveness
    /// </summary>
    public double EffectivenessRate { get; set; }
}

/// <summary>
/// Threat source information
/// </summary>
public class ThreatSource
{
    /// <summary>
    /// IP address, domain, or other identifier
    /// </summary>
    public string Source { get; set; } = string.Empty;
    
    /// <summary>
    /// Number of threats from this source
    /// </summary>
    public int ThreatCount { get; set; }
    
    /// <summary>
    /// Severity score
    /// </summary>
    public int SeverityScore { get; set; }
    
    /// <summary>
    /// Geographic location
    /// </summary>
    public string? Location { get; set; }
    
    /// <summary>
    /// Last threat from this source
    /// </summary>
    public DateTime LastThreatAt { get; set; }
}

/// <summary>
/// Time series data point
/// </summary>
public class TimeSeriesDataPoint
{
    public DateTime Timestamp { get; set; }
    public double Value { get; set; }
    public string? Label { get; set; }
}

/// <summary>
/// IP connection summary
/// </summary>
public class IpConnectionSummary
{
    public string IpAddress { get; set; } = string.Empty;
    public int ConnectionCount { get; set; }
    public DateTime LastConnection { get; set; }
    public string? Location { get; set; }
    public SecurityRiskLevel RiskLevel { get; set; }
}

/// <summary>
/// Domain authentication summary
/// </summary>
public class DomainAuthSummary
{
    public string Domain { get; set; } = string.Empty;
    public int FailureCount { get; set; }
    public double FailureRate { get; set; }
    public string? LastFailureReason { get; set; }
}

/// <summary>
/// IP rate limit summary
/// </summary>
public class IpRateLimitSummary
{
    public string IpAddress { get; set; } = string.Empty;
    public int ViolationCount { get; set; }
    public DateTime LastViolation { get; set; }
    public string? Protocol { get; set; }
}

/// <summary>
/// Time range for metrics
/// </summary>
public class TimeRange
{
    public DateTime StartTime { get; set; }
    public DateTime EndTime { get; set; }
    
    public TimeSpan Duration => EndTime - StartTime;
    
    public static TimeRange Last24Hours => new()
    {
        StartTime = DateTime.UtcNow.AddDays(-1),
        EndTime = DateTime.UtcNow
    };
    
    public static TimeRange LastHour => new()
    {
        StartTime = DateTime.UtcNow.AddHours(-1),
        EndTime = DateTime.UtcNow
    };
    
    public static TimeRange Last7Days => new()
    {
        StartTime = DateTime.UtcNow.AddDays(-7),
        EndTime = DateTime.UtcNow
    };
}
