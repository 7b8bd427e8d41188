namespace TorroZo.Services.Obelisk.CardDav;

/// <summary>
/// Strategy used when merging contacts
/// </summary>
public enum ContactMergeStrategy
{
    /// <summary>
    /// Prefer values from the primary contact
    /// </summary>
    PreferPrimary = 0,
    
    /// <summary>
    /// Prefer values from the secondary contacts
    /// </summary>
    PreferSecondary = 1,
    
    /// <summary>
    /// Prefer the newer values
    /// </summary>
    PreferNewer = 2,
    
    /// <summary>
    /// Prefer the older values
    /// </summary>
    PreferOlder = 3,
    
    /// <summary>
    /// Combine all values
    /// </summary>
    CombineAll = 4
}

/// <summary>
/// Match type for vCard searches
/// </summary>
public enum VCardSearchMatch
{
    /// <summary>
    /// Exact match
    /// </summary>
    Exact = 0,
    
    /// <summary>
    /// Value contains the search text
    /// </summary>
    Contains = 1,
    
    /// <summary>
    /// Value starts with the search text
    /// </summary>
    StartsWith = 2,
    
    /// <summary>
    /// Value ends with the search text
    /// </summary>
    EndsWith = 3,
    
    /// <summary>
    /// Regular expression match
    /// </summary>
    Regex = 4
}

/// <summary>
/// vCard format versions
/// </summary>
public enum VCardVersion
{
    /// <summary>
    /// vCard 2.1
    /// </summary>
    V2_1 = 0,
    
    /// <summary>
    /// vCard 3.0
    /// </summary>
    V3_0 = 1,
    
    /// <summary>
    /// vCard 4.0
    /// </summary>
    V4_0 = 2
}
