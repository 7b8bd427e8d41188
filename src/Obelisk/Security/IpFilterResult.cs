namespace TorroZo.Services.Obelisk.Security;

/// <summary>Verdict of IpFilteringService on one client IP</summary>
public class IpFilterResult
{
    public bool IsAllowed { get; set; }
    public bool IsWhitelisted { get; set; }
    public bool IsBlacklisted { get; set; }
    public bool IsGreylisted { get; set; }
    public IpFilterAction Action { get; set; }
    public string Reason { get; set; } = string.Empty;
    public SecurityRiskLevel RiskLevel { get; set; }
    public TimeSpan? GreylistExpiryTime { get; set; }
}

/// <summary>One allow/deny list entry (IP or CIDR range), kept as JSON in the distributed cache</summary>
public class IpListEntry
{
    public string IpAddress { get; set; } = string.Empty;
    public string Reason { get; set; } = string.Empty;
    public string AddedBy { get; set; } = string.Empty;
    public DateTime? ExpiresAt { get; set; }
    public bool IsActive => ExpiresAt == null || ExpiresAt > DateTime.UtcNow;
}

/// <summary>Greylisting state of one IP</summary>
public class GreylistResult
{
    public bool ShouldGreylist { get; set; }
    public bool IsFirstConnection { get; set; }
    public TimeSpan TimeRemaining { get; set; }
    public DateTime FirstSeenAt { get; set; }
    public int AttemptCount { get; set; }
}

/// <summary>Risk analysis of one IP, kept as JSON in the distributed cache</summary>
public class IpSecurityAnalysis
{
    public string IpAddress { get; set; } = string.Empty;
    public DateTime AnalyzedAt { get; set; }
    public IpConnectionStats ConnectionStats { get; set; } = new();
    public List<SecurityIndicator> SecurityIndicators { get; set; } = new();
    public SecurityRiskLevel RiskLevel { get; set; }
    public bool IsOnThreatList { get; set; }
}

/// <summary>Connection figures of one IP (cache key ip_stats:{ip})</summary>
public class IpConnectionStats
{
    public DateTime FirstSeen { get; set; }
    public DateTime LastSeen { get; set; }
    public int FailedConnections { get; set; }
    public int AuthenticationFailures { get; set; }
    public int RateLimitViolations { get; set; }
}

public class SecurityIndicator
{
    public string Type { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public SecurityEventSeverity Severity { get; set; }
}
