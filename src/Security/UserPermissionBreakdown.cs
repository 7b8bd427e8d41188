/*
 * Holds a user's role and four permission lists (from the role, granted, revoked and effective),
 * each one starting empty rather than null.
 */
using TorroZo.Common.Platform;
using TorroZo.Common.Security;

namespace TorroZo.Services.Security;

public class UserPermissionBreakdown
{
    public PlatformRole Role { get; set; }
    public List<Permission> RolePermissions { get; set; } = new();
    public List<Permission> GrantedPermissions { get; set; } = new();
    public List<Permission> RevokedPermissions { get; set; } = new();
    public List<Permission> EffectivePermissions { get; set; } = new();
}
