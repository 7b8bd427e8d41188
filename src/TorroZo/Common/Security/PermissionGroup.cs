/*
 * Named and coded bundle of permission ids, stored in permission_groups. Unlike Permission,
 * IsActive defaults to false here.
 */
using TorroZo.Data;

namespace TorroZo.Common.Security;

[DbCollection("permission_groups")]
public class PermissionGroup : BaseEntity
{
    public string Name { get; set; } = string.Empty;
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public List<DbObjectId> PermissionIds { get; set; } = new();
    public bool IsActive { get; set; }
    public int SortOrder { get; set; }
    public string? Icon { get; set; }
}
