namespace TorroZo.Common.Communications;

/// <summary>
/// A notification for one user of a merchant (UserId empty: for the whole merchant). CreatedAt is the time shown to
/// clients; Read, Clicked and their times are the user's actions on it; from ExpiresAt on it is no longer listed
/// </summary>
[DbCollection("communications_notifications")]
public class Notification : BaseEntity
{
    public DbObjectId UserId { get; set; }
    public DbObjectId MerchantId { get; set; }
    public NotificationChannel Channel { get; set; }
    public NotificationPriority Priority { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Subtitle { get; set; }
    public string? Body { get; set; }
    public string? AvatarImage { get; set; }
    public string? AvatarIcon { get; set; }
    public string? AvatarText { get; set; }
    public string? AvatarColor { get; set; }
    public NotificationAction? Action { get; set; }
    public object? Data { get; set; }
    public List<NotificationPlatform>? TargetPlatforms { get; set; }
    public DateTime? ExpiresAt { get; set; }
    public List<DbObjectId>? SegmentIds { get; set; }
    public List<string>? Tags { get; set; }
    public DbObjectId? RelatedEntityId { get; set; }
    public string? RelatedEntityType { get; set; }
    public DbObjectId? CampaignId { get; set; }
    public string? AbTestVariant { get; set; }
    public bool Read { get; set; }
    public DateTime? ReadAt { get; set; }
    public bool Clicked { get; set; }
    public DateTime? ClickedAt { get; set; }
    public DateTime CreatedAt { get; set; }
}
