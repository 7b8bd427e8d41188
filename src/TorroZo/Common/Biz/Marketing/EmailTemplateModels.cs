/*
 * Shapes for creating, editing, listing, cloning and test-sending a merchant's e-mail templates,
 * with the template status and category enums. Create and update requests carry variable names as
 * a list, while the stored EmailTemplate keeps them as a JSON string, and the detail response
 * returns them as a list again. List requests filter, page and sort, and the paged result wraps
 * trimmed summaries. The detail response carries the whole template, with its id as a string. A
 * test send takes a recipient and placeholder values, and it answers with a success flag, a
 * message and the rendered HTML.
 */
namespace TorroZo.Common.Biz.Marketing;

/// <summary>
/// Draft is member zero, so a template whose status is never set reads as Draft.
/// </summary>
public enum EmailTemplateStatus
{
    Draft,
    Active,
    Archived
}

/// <summary>
/// General is member zero, so it is the category of a create request that omits Category.
/// </summary>
public enum EmailTemplateCategory
{
    General,
    Newsletter,
    Promotional,
    Transactional
}

public class CreateEmailTemplateRequest
{
    public string Name { get; set; } = string.Empty;
    public EmailTemplateCategory Category { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string? FromName { get; set; }
    public string? FromEmail { get; set; }
    public string? ReplyToEmail { get; set; }
    public string HtmlContent { get; set; } = string.Empty;
    public string? PlainTextContent { get; set; }
    public string? DesignJson { get; set; }
    /// <summary>
    /// Each name here should match a {{name}} placeholder in HtmlContent, under the entity's rule
    /// for VariablesJson.
    /// </summary>
    public List<string>? Variables { get; set; }
    public string? PreviewText { get; set; }
    public List<string>? Tags { get; set; }
    public string? Notes { get; set; }
}

/// <summary>A partial update: null fields are left as they are</summary>
public class UpdateEmailTemplateRequest
{
    public string? Name { get; set; }
    public EmailTemplateCategory? Category { get; set; }
    public string? Subject { get; set; }
    public string? FromName { get; set; }
    public string? FromEmail { get; set; }
    public string? ReplyToEmail { get; set; }
    public string? HtmlContent { get; set; }
    public string? PlainTextContent { get; set; }
    public string? DesignJson { get; set; }
    public List<string>? Variables { get; set; }
    /// <summary>
    /// Status can be changed only through this request; the create request has no Status field.
    /// </summary>
    public EmailTemplateStatus? Status { get; set; }
    public string? PreviewText { get; set; }
    public List<string>? Tags { get; set; }
    public string? Notes { get; set; }
}

/// <summary>
/// Filters, a page counted from 1 (PageSize &lt;= 0: all) and a sort "created_desc" (default), "name_asc",
/// "updated_desc", "usage_count_desc"...: a field name then _asc or _desc
/// </summary>
public class ListEmailTemplatesRequest
{
    public EmailTemplateCategory? Category { get; set; }
    public EmailTemplateStatus? Status { get; set; }
    /// <summary>Contained in the name or the subject, any case</summary>
    public string? SearchTerm { get; set; }
    /// <summary>Templates with any of these tags</summary>
    public List<string>? Tags { get; set; }
    /// <summary>
    /// With pages counted from 1, Page 2 and PageSize 20 cover the 21st to 40th matching templates.
    /// </summary>
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    /// <summary>
    /// Worked example of the form: "usage_count_desc" is the field usage_count followed by the
    /// direction desc.
    /// </summary>
    public string? SortBy { get; set; }
}

public class CloneEmailTemplateRequest
{
    /// <summary>
    /// Defaults to an empty string, so a request that omits it carries an empty name.
    /// </summary>
    public string NewName { get; set; } = string.Empty;
}

public class SendTestEmailRequest
{
    public string ToEmail { get; set; } = string.Empty;
    /// <summary>Values for the {{name}} placeholders</summary>
    public Dictionary<string, string>? TestVariables { get; set; }
}

public class SendTestEmailResponse
{
    public bool Success { get; set; }
    public string Message { get; set; } = string.Empty;
    /// <summary>
    /// Nullable, so a response can report a failure through Success and Message without any HTML.
    /// </summary>
    public string? RenderedHtml { get; set; }
}

public class EmailTemplateSummary
{
    /// <summary>
    /// Ids are strings in these responses, while the stored entity uses DbObjectId.
    /// </summary>
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public EmailTemplateCategory Category { get; set; }
    public string Subject { get; set; } = string.Empty;
    public EmailTemplateStatus Status { get; set; }
    public bool IsSystemTemplate { get; set; }
    public string? ThumbnailUrl { get; set; }
    public DateTime? LastUsedUtc { get; set; }
    public int UsageCount { get; set; }
    public List<string> Tags { get; set; } = new();
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? UpdatedOnUtc { get; set; }
}

public class EmailTemplateDetailResponse
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public EmailTemplateCategory Category { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string? FromName { get; set; }
    public string? FromEmail { get; set; }
    public string? ReplyToEmail { get; set; }
    public string HtmlContent { get; set; } = string.Empty;
    public string? PlainTextContent { get; set; }
    public string? DesignJson { get; set; }
    /// <summary>
    /// Non-null and empty by default, in the same way that the entity's VariablesJson starts as
    /// "[]".
    /// </summary>
    public List<string> Variables { get; set; } = new();
    public EmailTemplateStatus Status { get; set; }
    public bool IsSystemTemplate { get; set; }
    public string? PreviewText { get; set; }
    public string? ThumbnailUrl { get; set; }
    public DateTime? LastUsedUtc { get; set; }
    public int UsageCount { get; set; }
    public List<string> Tags { get; set; } = new();
    public string? Notes { get; set; }
    public DateTime CreatedOnUtc { get; set; }
    public DateTime? UpdatedOnUtc { get; set; }
}

public class PagedEmailTemplateResult
{
    public List<EmailTemplateSummary> Items { get; set; } = new();
    /// <summary>
    /// With the page fields, a caller can work out how many pages there are: a TotalCount of 45 at
    /// a PageSize of 20 gives 3 pages.
    /// </summary>
    public int TotalCount { get; set; }
    public int Page { get; set; }
    public int PageSize { get; set; }
}
