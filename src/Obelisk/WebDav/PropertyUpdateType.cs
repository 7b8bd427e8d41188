namespace TorroZo.Services.Obelisk.WebDav;

/// <summary>
/// Types of property updates for PROPPATCH operations
/// </summary>
public enum PropertyUpdateType
{
    /// <summary>
    /// Set/update property values
    /// </summary>
    Set,

    /// <summary>
    /// Remove properties
    /// </summary>
    Remove
}
