/*
 * Plain holder of one key's request count in the window starting at WindowStart, capped at
 * MaxRequests.
 */
namespace TorroZo.Common.Obelisk.Infrastructure;

/// <summary>Fixed-window counter of one rate-limit key</summary>
public class RateLimitInfo
{
    public string Key { get; set; } = string.Empty;
    public int CurrentCount { get; set; }
    public int MaxRequests { get; set; }
    public TimeSpan Window { get; set; }
    public DateTime WindowStart { get; set; }
}
