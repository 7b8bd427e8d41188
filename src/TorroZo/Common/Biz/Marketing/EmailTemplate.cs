/*
 * Holds the stored form of a merchant's e-mail template: its content, sender and reply settings,
 * status, tags and usage figures, in one document for each template.
 */
using TorroZo.Data;

namespace TorroZo.Common.Biz.Marketing;

/// <summary>
/// A merchant's e-mail template; {{name}} placeholders in the content are the variables listed in VariablesJson
/// </summary>
[DbCollection("biz_marketing_email_templates")]
public class EmailTemplate : BaseEntity
{
    public DbObjectId OwnerMerchantId { get; set; }
    public string Name { get; set; } = string.Empty;
    public EmailTemplateCategory Category { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string? FromName { get; set; }
    public string? FromEmail { get; set; }
    public string? ReplyToEmail { get; set; }
    public string HtmlContent { get; set; } = string.Empty;
    public string? PlainTextContent { get; set; }
    public string? DesignJson { get; set; }
    /// <summary>A JSON array of the variable names</summary>
    public string VariablesJson { get; set; } = "[]";
    /// <summary>
    /// If Status is never set, it reads as Draft, the first EmailTemplateStatus member.
    /// </summary>
    public EmailTemplateStatus Status { get; set; }
    /// <summary>
    /// None of the request types in this folder carries IsSystemTemplate, so callers cannot set it
    /// through them.
    /// </summary>
    public bool IsSystemTemplate { get; set; }
    public string? PreviewText { get; set; }
    public string? ThumbnailUrl { get; set; }
    public DateTime? LastUsedUtc { get; set; }
    /// <summary>
    /// Neither the create request nor the update request carries UsageCount or LastUsedUtc.
    /// </summary>
    public int UsageCount { get; set; }
    /// <summary>
    /// Starts as an empty list, unlike the nullable Tags of the create and update requests.
    /// </summary>
    public List<string> Tags { get; set; } = new();
    public string? Notes { get; set; }
    public DbObjectId? CreatedBy { get; set; }
    public DbObjectId? UpdatedBy { get; set; }
}
