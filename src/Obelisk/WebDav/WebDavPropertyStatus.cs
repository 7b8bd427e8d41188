namespace TorroZo.Services.Obelisk.WebDav;

/// <summary>
/// WebDAV property status codes for multi-status responses
/// </summary>
public enum WebDavPropertyStatus
{
    /// <summary>
    /// Property successfully retrieved or set
    /// </summary>
    OK = 200,

    /// <summary>
    /// Property could not be found
    /// </summary>
    NotFound = 404,

    /// <summary>
    /// Insufficient permissions for the requested operation
    /// </summary>
    Forbidden = 403,

    /// <summary>
    /// Property update failed due to conflicting updates
    /// </summary>
    Conflict = 409
}
