/*
 * Catalogue entry for one permission, stored in the permissions collection and looked up by its
 * Code. BaseEntity supplies its id and timestamps.
 */
using TorroZo.Data;

namespace TorroZo.Common.Security;

/// <summary>
/// A permission of the catalogue, known by its code
/// </summary>
[DbCollection("permissions")]
public class Permission : BaseEntity
{
    public string Code { get; set; } = string.Empty;
    public string DisplayName { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public string Category { get; set; } = string.Empty;
    public string Module { get; set; } = string.Empty;
    public PermissionProtectionLevel ProtectionLevel { get; set; }
    public bool IsSystemProtected { get; set; }
    public bool IsCodeProtected { get; set; }
    public bool IsAssignmentProtected { get; set; }
    /// <summary>
    /// New permissions start active. Metadata starts as an empty dictionary rather than null.
    /// </summary>
    public bool IsActive { get; set; } = true;
    public int SortOrder { get; set; }
    public Dictionary<string, object> Metadata { get; set; } = new();
}
