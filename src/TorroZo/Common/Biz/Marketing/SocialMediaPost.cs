/*
 * Stores a merchant's social-media post as a database document in the collection named by the
 * attribute. It holds the post's content, target platforms, schedule, recurrence, approval outcome
 * and per-platform results once published. The class has no behaviour, so every rule about
 * changing status lies with the code that reads and writes it.
 */
using TorroZo.Data;

namespace TorroZo.Common.Biz.Marketing;

/// <summary>
/// A merchant's social-media post for one or more platforms, with its approval and publishing state
/// </summary>
[DbCollection("biz_marketing_social_posts")]
public class SocialMediaPost : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public DbObjectId CreatedByUserId { get; set; }
    public string Content { get; set; } = string.Empty;
    public List<string> MediaUrls { get; set; } = new();
    public List<SocialMediaPlatform> Platforms { get; set; } = new();
    public DateTime? ScheduledPublishUtc { get; set; }
    public DbObjectId? CampaignId { get; set; }
    public bool RequiresApproval { get; set; }
    public bool IsRecurring { get; set; }
    public string? RecurrencePattern { get; set; }
    public DateTime? RecurrenceEndUtc { get; set; }
    /// <summary>
    /// Status and ApprovalStatus are separate enums, so the publishing state and the approval state
    /// are tracked independently of each other.
    /// </summary>
    public PostStatus Status { get; set; }
    public ApprovalStatus ApprovalStatus { get; set; }
    public DateTime? PublishedOnUtc { get; set; }
    /// <summary>
    /// Keys are plain strings, not SocialMediaPlatform values, so nothing in the type ties a key to
    /// an entry of Platforms. Both dictionaries are nullable and stay null until something assigns
    /// them.
    /// </summary>
    public Dictionary<string, string>? PlatformPostIds { get; set; }
    public Dictionary<string, int>? Metrics { get; set; }
    public DbObjectId? ApprovedByUserId { get; set; }
    public DateTime? ApprovedOnUtc { get; set; }
    public DbObjectId? RejectedByUserId { get; set; }
    public DateTime? RejectedOnUtc { get; set; }
    public string? RejectionReason { get; set; }
}
