/*
 * Enums and shapes for social media posts and connected accounts: creating, editing and listing
 * posts, the approval steps, and connecting an account. A post targets a list of platforms and may
 * be scheduled, recurring or held for approval. Its response adds ids and metrics keyed by string,
 * approval details and the publish time. The account response matches the stored
 * SocialMediaAccount without its access token.
 */
namespace TorroZo.Common.Biz.Marketing;

/// <summary>
/// Draft is member zero; PendingApproval and Rejected are part of the post status, while
/// ApprovalStatus records the approval separately.
/// </summary>
public enum PostStatus
{
    Draft,
    Scheduled,
    PendingApproval,
    Published,
    Rejected,
    Failed
}

/// <summary>
/// None is member zero and so the default value.
/// </summary>
public enum ApprovalStatus
{
    None,
    Pending,
    Approved,
    Rejected
}

/// <summary>
/// Posts hold these in a list, so one post can target several platforms at once.
/// </summary>
public enum SocialMediaPlatform
{
    Facebook,
    Instagram,
    Twitter,
    LinkedIn
}

public class CreateSocialMediaPostRequest
{
    public string Content { get; set; } = string.Empty;
    public List<string>? MediaUrls { get; set; }
    /// <summary>
    /// Non-null and empty by default, so a request that omits it names no platform.
    /// </summary>
    public List<SocialMediaPlatform> Platforms { get; set; } = new();
    public DateTime? ScheduledPublishUtc { get; set; }
    public DbObjectId? CampaignId { get; set; }
    public bool RequiresApproval { get; set; }
    public bool IsRecurring { get; set; }
    /// <summary>
    /// Free text; RecurrenceEndUtc is optional, so a recurring post may have no end time set.
    /// </summary>
    public string? RecurrencePattern { get; set; }
    public DateTime? RecurrenceEndUtc { get; set; }
}

/// <summary>A partial update: null fields are left as they are</summary>
public class UpdateSocialMediaPostRequest
{
    public string? Content { get; set; }
    public List<string>? MediaUrls { get; set; }
    public List<SocialMediaPlatform>? Platforms { get; set; }
    public DateTime? ScheduledPublishUtc { get; set; }
    public PostStatus? Status { get; set; }
}

/// <summary>Filters and a page counted from 1 (PageSize &lt;= 0: all); newest first</summary>
public class ListSocialMediaPostsRequest
{
    public PostStatus? Status { get; set; }
    public SocialMediaPlatform? Platform { get; set; }
    public DbObjectId? CampaignId { get; set; }
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
}

public class PublishPostRequest
{
}

public class SubmitForApprovalRequest
{
}

public class ApprovePostRequest
{
}

public class RejectPostRequest
{
    /// <summary>
    /// Non-null and empty by default, so an omitted reason arrives as an empty string.
    /// </summary>
    public string Reason { get; set; } = string.Empty;
}

public class ConnectSocialAccountRequest
{
    public SocialMediaPlatform Platform { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public string AccountHandle { get; set; } = string.Empty;
    /// <summary>
    /// Matches the stored account's AccessToken field, which SocialMediaAccountResponse leaves out.
    /// </summary>
    public string AccessToken { get; set; } = string.Empty;
}

public class SocialMediaPostResponse
{
    public string Id { get; set; } = string.Empty;
    public string Content { get; set; } = string.Empty;
    public List<string> MediaUrls { get; set; } = new();
    public List<SocialMediaPlatform> Platforms { get; set; } = new();
    public PostStatus Status { get; set; }
    public DateTime? ScheduledPublishUtc { get; set; }
    public DateTime? PublishedOnUtc { get; set; }
    /// <summary>
    /// Keyed by string; both this dictionary and Metrics are nullable and stay null until they are
    /// set.
    /// </summary>
    public Dictionary<string, string>? PlatformPostIds { get; set; }
    public Dictionary<string, int>? Metrics { get; set; }
    public bool RequiresApproval { get; set; }
    public ApprovalStatus ApprovalStatus { get; set; }
    public string? ApprovedByUserId { get; set; }
    public DateTime? ApprovedOnUtc { get; set; }
    public string? RejectionReason { get; set; }
    public bool IsRecurring { get; set; }
    public string? RecurrencePattern { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class SocialMediaAccountResponse
{
    public string Id { get; set; } = string.Empty;
    public SocialMediaPlatform Platform { get; set; }
    public string AccountName { get; set; } = string.Empty;
    public string AccountHandle { get; set; } = string.Empty;
    public string? ProfileImageUrl { get; set; }
    public bool IsConnected { get; set; }
    public DateTime? TokenExpiresUtc { get; set; }
    public DateTime CreatedOnUtc { get; set; }
}

public class PagedSocialMediaPostsResult
{
    public List<SocialMediaPostResponse> Items { get; set; } = new();
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
