namespace TorroZo.Services.Obelisk.WebDav;

/// <summary>
/// Types of PROPFIND requests as defined in RFC 4918
/// </summary>
public enum PropFindType
{
    /// <summary>
    /// Return all properties (allprop element)
    /// </summary>
    AllProp,

    /// <summary>
    /// Return property names only (propname element)
    /// </summary>
    PropName,

    /// <summary>
    /// Return specific properties (prop element with property list)
    /// </summary>
    Prop
}
