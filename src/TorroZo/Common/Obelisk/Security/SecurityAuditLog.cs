namespace TorroZo.Common.Obelisk.Security;

/// <summary>
/// An entry of the mail server's security audit trail: who did what to which resource, from where
/// </summary>
[DbCollection("security_audit_logs")]
public class SecurityAuditLog : BaseEntity
{
    public DateTime Timestamp { get; set; }
    public EntityStatus Status { get; set; }
    public DbObjectId UserId { get; set; }
    public string Username { get; set; } = string.Empty;
    public string EmailAddress { get; set; } = string.Empty;
    public string EventType { get; set; } = string.Empty;
    public string Command { get; set; } = string.Empty;
    public string Resource { get; set; } = string.Empty;
    public string ResourceId { get; set; } = string.Empty;
    public string Severity { get; set; } = string.Empty;
    public string ClientIp { get; set; } = string.Empty;
    public string Details { get; set; } = string.Empty;
    public string RequestId { get; set; } = string.Empty;
    public string UserAgent { get; set; } = string.Empty;
}
