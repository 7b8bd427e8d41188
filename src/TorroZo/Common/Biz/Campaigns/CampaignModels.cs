/*
 * Shapes for campaigns: the channel and status enums, a page type that carries the total match
 * count, create and partial-update requests, and summary, detail and list responses. Neither
 * request carries status or authorship, which only the Campaign entity holds, and the list
 * response pairs summaries with paging numbers.
 */
namespace TorroZo.Common.Biz.Campaigns;

public enum CampaignChannelType
{
    Email,
    Sms,
    Push,
    Social
}

/// <summary>
/// Declared without explicit values, so Draft is 0 and is what an unset status reads as.
/// </summary>
public enum CampaignExecutionStatus
{
    Draft,
    Scheduled,
    Running,
    Paused,
    Completed,
    Cancelled
}

/// <summary>A page of a merchant's campaigns with the count of all that match</summary>
public class CampaignCollection : List<Campaign>
{
    /// <summary>
    /// The count of all matching campaigns, not of this page; for example, 45 matches at 20 per
    /// page give pages of 20, 20 and 5 items, each carrying 45 here.
    /// </summary>
    public int TotalRecordsCount { get; set; }
}

public class CreateCampaignRequest
{
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public CampaignChannelType? ChannelType { get; set; }
    public List<DbObjectId>? SegmentIds { get; set; }
    public DateTime? ScheduledDate { get; set; }
    public List<string>? Tags { get; set; }
    public DbObjectId? TemplateId { get; set; }
    public string? MetricsJson { get; set; }
    public string? ABTestConfigJson { get; set; }
    public string? AutomationConfigJson { get; set; }
}

/// <summary>A partial update: null fields are left as they are</summary>
public class UpdateCampaignRequest
{
    public string? Name { get; set; }
    public string? Description { get; set; }
    public CampaignChannelType? ChannelType { get; set; }
    public List<DbObjectId>? SegmentIds { get; set; }
    public DateTime? ScheduledDate { get; set; }
    public List<string>? Tags { get; set; }
    public DbObjectId? TemplateId { get; set; }
    public string? MetricsJson { get; set; }
    public string? ABTestConfigJson { get; set; }
    public string? AutomationConfigJson { get; set; }
}

/// <summary>
/// SegmentCount stands in for the list of segment ids, so a summary tells how many segments a
/// campaign targets without naming them.
/// </summary>
public class CampaignSummary
{
    public DbObjectId Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public CampaignChannelType ChannelType { get; set; }
    public CampaignExecutionStatus Status { get; set; }
    public DateTime? ScheduledDate { get; set; }
    public int SegmentCount { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? UpdatedOnUtc { get; set; }
}

public class CampaignDetailResponse
{
    public DbObjectId Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public CampaignChannelType ChannelType { get; set; }
    public CampaignExecutionStatus Status { get; set; }
    public List<DbObjectId>? SegmentIds { get; set; }
    public DateTime? ScheduledDate { get; set; }
    public List<string>? Tags { get; set; }
    public DbObjectId? TemplateId { get; set; }
    public string? MetricsJson { get; set; }
    public string? ABTestConfigJson { get; set; }
    public string? AutomationConfigJson { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? UpdatedOnUtc { get; set; }
}

/// <summary>
/// PageNumber and PageSize let a client tell which slice of TotalCount the Campaigns list is.
/// </summary>
public class CampaignListResponse
{
    public List<CampaignSummary> Campaigns { get; set; } = new();
    public int TotalCount { get; set; }
    public int PageNumber { get; set; }
    public int PageSize { get; set; }
}
