namespace TorroZo.Services.Obelisk.Monitoring;

/// <summary>
/// Security health status levels
/// </summary>
public enum HealthStatus
{
    /// <summary>
    /// Status unknown
    /// </summary>
    Unknown = 0,
    
    /// <summary>
    /// Excellent health
    /// </summary>
    Excellent = 1,
    
    /// <summary>
    /// Good health
    /// </summary>
    Good = 2,
    
    /// <summary>
    /// Fair health
    /// </summary>
    Fair = 3,
    
    /// <summary>
    /// Poor health
    /// </summary>
    Poor = 4,
    
    /// <summary>
    /// Critical health
    /// </summary>
    Critical = 5
}

/// <summary>
/// Threat levels
/// </summary>
public enum ThreatLevel
{
    /// <summary>
    /// Low threat
    /// </summary>
    Low = 0,
    
    /// <summary>
    /// Moderate threat
    /// </summary>
    Moderate = 1,
    
    /// <summary>
    /// High threat
    /// </summary>
    High = 2,
    
    /// <summary>
    /// Critical threat
    /// </summary>
    Critical = 3
}
