namespace TorroZo.Services.Obelisk.Security;

/// <summary>
/// Reasons for a failed user authentication
/// </summary>
public enum AuthenticationFailureReason
{
    /// <summary>
    /// Credentials are invalid
    /// </summary>
    InvalidCredentials = 0,
    
    /// <summary>
    /// User was not found
    /// </summary>
    UserNotFound = 1,
    
    /// <summary>
    /// Account is locked
    /// </summary>
    AccountLocked = 2,
    
    /// <summary>
    /// Account is inactive
    /// </summary>
    AccountInactive = 3,
    
    /// <summary>
    /// Too many failed attempts
    /// </summary>
    TooManyFailedAttempts = 4,
    
    /// <summary>
    /// System error
    /// </summary>
    SystemError = 5
}

/// <summary>
/// DKIM validation result types
/// </summary>
public enum DkimResultType
{
    /// <summary>
    /// No signature
    /// </summary>
    None = 0,
    
    /// <summary>
    /// Signature valid
    /// </summary>
    Pass = 1,
    
    /// <summary>
    /// Signature invalid
    /// </summary>
    Fail = 2,
    
    /// <summary>
    /// Signature rejected by policy
    /// </summary>
    Policy = 3,
    
    /// <summary>
    /// Neutral result
    /// </summary>
    Neutral = 4,
    
    /// <summary>
    /// Temporary error
    /// </summary>
    TempError = 5,
    
    /// <summary>
    /// Permanent error
    /// </summary>
    PermError = 6
}

/// <summary>
/// Action taken as a result of DMARC validation
/// </summary>
public enum DmarcAction
{
    /// <summary>
    /// No action
    /// </summary>
    None = 0,
    
    /// <summary>
    /// Quarantine the message
    /// </summary>
    Quarantine = 1,
    
    /// <summary>
    /// Reject the message
    /// </summary>
    Reject = 2
}

/// <summary>
/// DMARC policies published by a domain
/// </summary>
public enum DmarcPolicy
{
    /// <summary>
    /// Monitor only
    /// </summary>
    None = 0,
    
    /// <summary>
    /// Quarantine failing messages
    /// </summary>
    Quarantine = 1,
    
    /// <summary>
    /// Reject failing messages
    /// </summary>
    Reject = 2
}

/// <summary>
/// DMARC validation result types
/// </summary>
public enum DmarcResultType
{
    /// <summary>
    /// No DMARC record
    /// </summary>
    None = 0,
    
    /// <summary>
    /// Validation passed
    /// </summary>
    Pass = 1,
    
    /// <summary>
    /// Validation failed
    /// </summary>
    Fail = 2,
    
    /// <summary>
    /// Temporary error
    /// </summary>
    TempError = 3,
    
    /// <summary>
    /// Permanent error
    /// </summary>
    PermError = 4
}
