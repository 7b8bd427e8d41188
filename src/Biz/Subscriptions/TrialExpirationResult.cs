using System;
using System.Collections.Generic;

namespace TorroZo.Services.Biz.Subscriptions;

/// <summary>
/// Result of trial expiration and warning processing
/// </summary>
public class TrialExpirationResult
{
    /// <summary>
    /// UTC timestamp when processing started
    /// </summary>
    public DateTime StartedAtUtc { get; set; }

    /// <summary>
    /// UTC timestamp when processing completed
    /// </summary>
    public DateTime? CompletedAtUtc { get; set; }

    /// <summary>
    /// Number of trials that expired
    /// </summary>
    public int ExpiredCount { get; set; }

    /// <summary>
    /// Number of trials that received warnings
    /// </summary>
    public int WarnedCount { get; set; }

    /// <summary>
    /// Number of failed operations
    /// </summary>
    public int FailedCount { get; set; }

    /// <summary>
    /// IDs of expired subscriptions
    /// </summary>
    public List<string> ExpiredSubscriptionIds { get; set; } = new();

    /// <summary>
    /// IDs of subscriptions that received warnings
    /// </summary>
    public List<string> WarnedSubscriptionIds { get; set; } = new();

    /// <summary>
    /// IDs of subscriptions that failed processing
    /// </summary>
    public List<string> FailedSubscriptionIds { get; set; } = new();
}
