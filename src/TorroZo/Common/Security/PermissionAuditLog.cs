/*
 * Audit record of one permission or role change for a contact, stored in permission_audit_logs. It
 * keeps which permission ids were granted or revoked, their codes, the previous and new role, and
 * the request details.
 */
using TorroZo.Data;

namespace TorroZo.Common.Security;

/// <summary>
/// One change of a contact's permissions or role, who made it and why
/// </summary>
[DbCollection("permission_audit_logs")]
public class PermissionAuditLog : BaseEntity
{
    public DbObjectId ContactId { get; set; }
    public string ContactEmail { get; set; } = string.Empty;
    public PermissionAuditAction Action { get; set; }
    public List<DbObjectId> GrantedPermissionIds { get; set; } = new();
    public List<DbObjectId> RevokedPermissionIds { get; set; } = new();
    public List<string> PermissionCodes { get; set; } = new();
    /// <summary>
    /// The performer, reason and request fields are nullable, so an entry can be saved without
    /// them.
    /// </summary>
    public DbObjectId? PerformedBy { get; set; }
    public string? PerformedByEmail { get; set; }
    public string? Reason { get; set; }
    public string? IpAddress { get; set; }
    public string? UserAgent { get; set; }
    public DbObjectId? MerchantId { get; set; }
    public string? PreviousRole { get; set; }
    public string? NewRole { get; set; }
}
