namespace TorroZo.Common.Obelisk.Models;

/// <summary>
/// One counted mail event (a message in or out, a spam or virus finding) for the analytics counters
/// </summary>
[DbCollection("email_metric_events")]
public class EmailMetricEvent : BaseEntity
{
    public EmailMetricEventType EventType { get; set; }
    public long Size { get; set; }
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
}
