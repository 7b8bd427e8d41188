namespace TorroZo.Common.Obelisk.Models;

/// <summary>
/// A security threat found in mail traffic (phishing, malware...), as recorded by the analytics service
/// </summary>
[DbCollection("security_threat_events")]
public class SecurityThreatEvent : BaseEntity
{
    public ThreatType ThreatType { get; set; }
    public ThreatSeverity Severity { get; set; }
    public string Description { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string SourceIp { get; set; } = string.Empty;
    public bool WasBlocked { get; set; }
    public DbObjectId? EmailId { get; set; }
    public string DetectionMethod { get; set; } = string.Empty;
}
