namespace TorroZo.Services.Obelisk.WebDav;

/// <summary>
/// Types of WebDAV resources
/// </summary>
public enum WebDavResourceType
{
    /// <summary>
    /// Regular file resource
    /// </summary>
    Resource,

    /// <summary>
    /// WebDAV collection (directory)
    /// </summary>
    Collection,

    /// <summary>
    /// CalDAV calendar collection
    /// </summary>
    Calendar,

    /// <summary>
    /// CardDAV address book collection
    /// </summary>
    AddressBook
}
