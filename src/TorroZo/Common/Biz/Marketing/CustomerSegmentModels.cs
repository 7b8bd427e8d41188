/*
 * Request and response shapes for customer segments, with the refresh frequency enum that these
 * types and the stored CustomerSegment share. Create and update requests carry only what a caller
 * may set. Customer counts, timestamps and author ids appear only in the responses and on the
 * stored entity. The summary is a trimmed form of the detail response for lists, and the refresh
 * response puts the count before a recount next to the count after it.
 */
namespace TorroZo.Common.Biz.Marketing;

/// <summary>
/// Used as a nullable field everywhere it appears, so a segment may have no frequency at all; as a
/// plain enum its default would be Hourly, the first member.
/// </summary>
public enum SegmentRefreshFrequency
{
    Hourly,
    Daily,
    Weekly,
    Monthly
}

/// <summary>A page of a merchant's segments with the count of all that match</summary>
public class CustomerSegmentCollection : List<CustomerSegment>
{
    /// <summary>
    /// Separate from Count, which is only the number of segments on this page: 45 matches read 20
    /// at a time give a second page with Count 20 and TotalRecordsCount 45.
    /// </summary>
    public int TotalRecordsCount { get; set; }
}

public class CreateCustomerSegmentRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    /// <summary>
    /// Defaults to an empty string, which the entity's rule treats like "{}", so a request that
    /// omits it covers all of the merchant's customers.
    /// </summary>
    public string CriteriaJson { get; set; } = string.Empty;
    public bool IsDynamic { get; set; }
    /// <summary>
    /// Nullable even when IsDynamic is true; nothing in this type ties the two fields together.
    /// </summary>
    public SegmentRefreshFrequency? RefreshFrequency { get; set; }
    public List<string>? Tags { get; set; }
}

/// <summary>A partial update: null fields are left as they are</summary>
public class UpdateCustomerSegmentRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public string? CriteriaJson { get; set; }
    public bool? IsDynamic { get; set; }
    /// <summary>
    /// Because null means "unchanged", this request can set or change a frequency but cannot clear
    /// one, and the same holds for Description and Tags.
    /// </summary>
    public SegmentRefreshFrequency? RefreshFrequency { get; set; }
    public List<string>? Tags { get; set; }
    /// <summary>
    /// Active state can be changed only here; the create request has no IsActive field.
    /// </summary>
    public bool? IsActive { get; set; }
}

public class CustomerSegmentSummary
{
    /// <summary>
    /// Kept as a DbObjectId here, while the other summaries and responses in this folder give ids
    /// as strings.
    /// </summary>
    public DbObjectId Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public int CustomerCount { get; set; }
    public int EstimatedReach { get; set; }
    public bool IsActive { get; set; }
    public bool IsDynamic { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? LastRefreshedOnUtc { get; set; }
}

public class CustomerSegmentListResponse
{
    public List<CustomerSegmentSummary> Segments { get; set; } = new();
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
}

public class CustomerSegmentDetailResponse
{
    public DbObjectId Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string CriteriaJson { get; set; } = string.Empty;
    public int CustomerCount { get; set; }
    public int EstimatedReach { get; set; }
    public bool IsActive { get; set; }
    public bool IsDynamic { get; set; }
    public SegmentRefreshFrequency? RefreshFrequency { get; set; }
    public List<string>? Tags { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? UpdatedOnUtc { get; set; }
    public DateTime? LastRefreshedOnUtc { get; set; }
    public DbObjectId? CreatedBy { get; set; }
    public DbObjectId? UpdatedBy { get; set; }
}

public class RefreshSegmentResponse
{
    /// <summary>
    /// Paired with NewCount so a caller can show the change: 120 before and 135 after is a gain of
    /// 15.
    /// </summary>
    public int PreviousCount { get; set; }
    public int NewCount { get; set; }
    public DateTime RefreshedOnUtc { get; set; }
}
