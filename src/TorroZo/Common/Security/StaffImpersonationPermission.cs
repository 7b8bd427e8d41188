using TorroZo.Data;

namespace TorroZo.Common.Security;

/// <summary>
/// Lets a staff contact act as a merchant (or one of its contacts) at an access level, within a time window
/// </summary>
[DbCollection("staff_impersonation_permissions")]
public class StaffImpersonationPermission : BaseEntity
{
    public DbObjectId StaffContactId { get; set; }
    public DbObjectId TargetMerchantId { get; set; }
    public StaffImpersonationAccessLevel AccessLevel { get; set; }
    public DbObjectId? GrantedByContactId { get; set; }
    public string? Reason { get; set; }
    public DateTime? ValidFromUtc { get; set; }
    public DateTime? ValidUntilUtc { get; set; }
    public DbObjectId? AllowedTargetContactId { get; set; }
    public bool IsActive { get; set; }
}
