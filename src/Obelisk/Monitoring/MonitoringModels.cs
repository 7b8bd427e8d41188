/*
 * Plain data holders for security monitoring: a recorded security event with its severity,
 * protocol and source address, connection figures grouped by protocol, over time and by top
 * addresses, SPF, DKIM and DMARC tallies per result and per domain, and a health score split into
 * component scores with areas of concern and recommendations. None of the types holds logic, and
 * every collection starts empty rather than null, so readers can enumerate them without null
 * checks.
 */
using TorroZo.Services.Obelisk.Security;

namespace TorroZo.Services.Obelisk.Monitoring;

/// <summary>
/// Security event recorded in the distributed cache
/// </summary>
public class SecurityEvent
{
    public string EventType { get; set; } = string.Empty;
    public SecurityEventSeverity Severity { get; set; }
    /// <summary>
    /// Set to the UTC time the object is created; when an event is read back from JSON, a stored
    /// timestamp replaces this default.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string Description { get; set; } = string.Empty;
    public bool RequiresAttention { get; set; }
    public string? ActionTaken { get; set; }
    public string? Protocol { get; set; }
    public string? SourceIp { get; set; }
}

/// <summary>
/// Connection monitoring data
/// </summary>
public class ConnectionMonitoringData
{
    public TimeSpan AverageConnectionDuration { get; set; }
    public Dictionary<string, int> ActiveConnectionsByProtocol { get; set; } = new();
    public List<TimeSeriesDataPoint> ConnectionsOverTime { get; set; } = new();
    public List<IpConnectionSummary> TopConnectingIps { get; set; } = new();
}

/// <summary>
/// Email authentication (SPF/DKIM/DMARC) statistics
/// </summary>
public class EmailAuthenticationStats
{
    /// <summary>Fraction 0..1</summary>
    public double AuthenticationPassRate { get; set; }
    public int EmailsRejectedByAuth { get; set; }
    public Dictionary<string, int> SpfResults { get; set; } = new();
    public Dictionary<string, int> DkimResults { get; set; } = new();
    public Dictionary<string, int> DmarcResults { get; set; } = new();
    public List<DomainAuthSummary> DomainSummaries { get; set; } = new();
}

/// <summary>
/// Security health score
/// </summary>
public class SecurityHealthScore
{
    public int OverallScore { get; set; }
    public HealthStatus Status { get; set; }
    public Dictionary<string, int> ComponentScores { get; set; } = new();
    public List<string> AreasOfConcern { get; set; } = new();
    public List<string> Recommendations { get; set; } = new();
}
