namespace TorroZo.Common;

/// <summary>
/// The life-cycle status of a stored record
/// </summary>
public enum EntityStatus
{
    Active,
    Inactive,
    DRAFT,
    SUSPENDED
}
