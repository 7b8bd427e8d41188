/*
 * Carriers for what DistributedRateLimitService returns: the verdict of one check, a read-only
 * view of a key's current window, and a limit rule for a protocol/action pair.
 */
namespace TorroZo.Services.Obelisk.Security;

/// <summary>Result of a sliding-window rate-limit check</summary>
public class RateLimitResult
{
    public bool IsAllowed { get; set; }
    public bool IsBlocked { get; set; }
    public int RemainingRequests { get; set; }
    public int TotalRequests { get; set; }
    /// <summary>
    /// Time until the oldest counted request leaves the window; it stays at zero when the refusal
    /// comes from an IP block.
    /// </summary>
    public TimeSpan ResetTime { get; set; }
    public string? DenialReason { get; set; }
    public TimeSpan? BlockExpiryTime { get; set; }
}

public class RateLimitStatus
{
    public int CurrentRequests { get; set; }
    public DateTime WindowStart { get; set; }
    public DateTime WindowReset { get; set; }
    public bool IsLimitExceeded { get; set; }
}

/// <summary>Limit for one protocol/action pair ("*" matches any)</summary>
public class RateLimitRule
{
    public string Protocol { get; set; } = string.Empty;
    public string Action { get; set; } = string.Empty;
    public int MaxRequests { get; set; }
    public TimeSpan Window { get; set; }
    /// <summary>
    /// Read only when BlockOnExceed is set; rules that do not block leave it at zero.
    /// </summary>
    public TimeSpan BlockDuration { get; set; }
    public bool BlockOnExceed { get; set; }
}
