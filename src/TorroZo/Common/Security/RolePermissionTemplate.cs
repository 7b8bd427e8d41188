/*
 * Ties one PlatformRole to the ids of the permissions it carries. It is stored in
 * role_permission_templates, with its own modification time and a nullable modifier.
 */
using TorroZo.Common.Platform;
using TorroZo.Data;

namespace TorroZo.Common.Security;

/// <summary>
/// The permissions a platform role carries
/// </summary>
[DbCollection("role_permission_templates")]
public class RolePermissionTemplate : BaseEntity
{
    public PlatformRole Role { get; set; }
    public List<DbObjectId> PermissionIds { get; set; } = new();
    public string? Description { get; set; }
    public bool IsActive { get; set; } = true;
    public DateTime ModifiedOnUtc { get; set; }
    public DbObjectId? ModifiedBy { get; set; }
}
