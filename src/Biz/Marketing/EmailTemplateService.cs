/*
 * Stores and returns a merchant's email templates, with each lookup scoped by template id and
 * merchantId, and converts them to summary or detail responses. Variables travel as a JSON string:
 * create and update serialize the request's Variables into VariablesJson, and MapToDetailResponse
 * parses it back into a list of strings. Creation and cloning always produce Draft templates, and
 * a clone copies an existing template's content under a new name. SendTestEmailAsync fills
 * double-brace placeholders in the HTML with supplied values and returns the rendered HTML with a
 * message, making no mail call in this code.
 */
using TorroZo.Common.Biz.Marketing;
using TorroZo.Data.Repositories.Biz.Marketing;

namespace TorroZo.Services.Biz.Marketing;

/// <summary>
/// Service for managing email templates.
/// </summary>
public class EmailTemplateService : IOEliteService
{
    private readonly EmailTemplateRepository _repository;

    public EmailTemplateService(EmailTemplateRepository repository)
    {
        _repository = repository;
    }

    public async Task<EmailTemplateDetailResponse> CreateAsync(
        DbObjectId merchantId,
        DbObjectId userId,
        CreateEmailTemplateRequest request)
    {
        // Missing Variables are stored as the JSON empty array "[]" and missing Tags as an empty
        // list, so a new template never holds null for either. Status is fixed at Draft whatever
        // the request says.
        var template = new EmailTemplate
        {
            OwnerMerchantId = merchantId,
            Name = request.Name,
            Category = request.Category,
            Subject = request.Subject,
            FromName = request.FromName,
            FromEmail = request.FromEmail,
            ReplyToEmail = request.ReplyToEmail,
            HtmlContent = request.HtmlContent,
            PlainTextContent = request.PlainTextContent,
            DesignJson = request.DesignJson,
            VariablesJson = request.Variables != null 
                ? System.Text.Json.JsonSerializer.Serialize(request.Variables) 
                : "[]",
            PreviewText = request.PreviewText,
            Tags = request.Tags ?? new List<string>(),
            Notes = request.Notes,
            Status = EmailTemplateStatus.Draft
        };

        var created = await _repository.CreateAsync(template, userId);
        return MapToDetailResponse(created);
    }

    /// <summary>
    /// Returns null when the repository finds no template for this id and merchant pair.
    /// </summary>
    public async Task<EmailTemplateDetailResponse?> GetByIdAsync(
        DbObjectId id,
        DbObjectId merchantId)
    {
        var template = await _repository.GetByIdAsync(id, merchantId);
        return template != null ? MapToDetailResponse(template) : null;
    }

    public async Task<PagedEmailTemplateResult> ListAsync(
        DbObjectId merchantId,
        ListEmailTemplatesRequest request)
    {
        // Without a SortBy the key "created_desc" is used. Page and PageSize are forwarded
        // unchanged and echoed in the result next to the repository's totalCount.
        var (templates, totalCount) = await _repository.ListAsync(
            merchantId,
            request.Category,
            request.Status,
            request.SearchTerm,
            request.Tags,
            request.Page,
            request.PageSize,
            request.SortBy ?? "created_desc");

        return new PagedEmailTemplateResult
        {
            Items = templates.Select(MapToSummary).ToList(),
            TotalCount = totalCount,
            Page = request.Page,
            PageSize = request.PageSize
        };
    }

    public async Task<EmailTemplateDetailResponse?> UpdateAsync(
        DbObjectId id,
        DbObjectId merchantId,
        DbObjectId userId,
        UpdateEmailTemplateRequest request)
    {
        var template = await _repository.GetByIdAsync(id, merchantId);
        if (template == null) return null;

        // Partial update: each request field replaces the stored one only when it is non-null or
        // has a value, so omitted fields stay unchanged and nothing can be reset to null this way.
        // Status may be set to any value here, unlike create and clone, which always start at
        // Draft.
        if (request.Name != null) template.Name = request.Name;
        if (request.Category.HasValue) template.Category = request.Category.Value;
        if (request.Subject != null) template.Subject = request.Subject;
        if (request.FromName != null) template.FromName = request.FromName;
        if (request.FromEmail != null) template.FromEmail = request.FromEmail;
        if (request.ReplyToEmail != null) template.ReplyToEmail = request.ReplyToEmail;
        if (request.HtmlContent != null) template.HtmlContent = request.HtmlContent;
        if (request.PlainTextContent != null) template.PlainTextContent = request.PlainTextContent;
        if (request.DesignJson != null) template.DesignJson = request.DesignJson;
        // The whole variable list is re-serialized and replaces the stored one rather than merging
        // with it.
        if (request.Variables != null) 
            template.VariablesJson = System.Text.Json.JsonSerializer.Serialize(request.Variables);
        if (request.Status.HasValue) template.Status = request.Status.Value;
        if (request.PreviewText != null) template.PreviewText = request.PreviewText;
        if (request.Tags != null) template.Tags = request.Tags;
        if (request.Notes != null) template.Notes = request.Notes;

        var updated = await _repository.UpdateAsync(template, userId);
        return MapToDetailResponse(updated);
    }

    /// <summary>
    /// The repository's result is returned as is, with no logging.
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId)
    {
        return await _repository.DeleteAsync(id, merchantId);
    }

    public async Task<EmailTemplateDetailResponse?> CloneAsync(
        DbObjectId id,
        DbObjectId merchantId,
        DbObjectId userId,
        CloneEmailTemplateRequest request)
    {
        var original = await _repository.GetByIdAsync(id, merchantId);
        if (original == null) return null;

        // The copy keeps the original's owner, content, variables and notes but takes the
        // requested name, Draft status and IsSystemTemplate false. Tags go into a new list, so
        // editing one template's list does not touch the other's. ThumbnailUrl, LastUsedUtc and
        // UsageCount are not copied and start at EmailTemplate's defaults.
        var clone = new EmailTemplate
        {
            OwnerMerchantId = original.OwnerMerchantId,
            Name = request.NewName,
            Category = original.Category,
            Subject = original.Subject,
            FromName = original.FromName,
            FromEmail = original.FromEmail,
            ReplyToEmail = original.ReplyToEmail,
            HtmlContent = original.HtmlContent,
            PlainTextContent = original.PlainTextContent,
            DesignJson = original.DesignJson,
            VariablesJson = original.VariablesJson,
            PreviewText = original.PreviewText,
            Tags = new List<string>(original.Tags),
            Notes = original.Notes,
            Status = EmailTemplateStatus.Draft,
            IsSystemTemplate = false
        };

        var created = await _repository.CreateAsync(clone, userId);
        return MapToDetailResponse(created);
    }

    public async Task<SendTestEmailResponse> SendTestEmailAsync(
        DbObjectId id,
        DbObjectId merchantId,
        SendTestEmailRequest request)
    {
        var template = await _repository.GetByIdAsync(id, merchantId);
        // A missing template is reported through Success false and a message, not null or an
        // exception.
        if (template == null)
        {
            return new SendTestEmailResponse
            {
                Success = false,
                Message = "Template not found"
            };
        }

        // Render with test variables
        var rendered = RenderTemplate(template.HtmlContent, request.TestVariables ?? new Dictionary<string, string>());

        // Only HtmlContent is rendered. Subject and PlainTextContent are left as stored, and the
        // message merely names the address given in the request.
        return new SendTestEmailResponse
        {
            Success = true,
            Message = $"Test email would be sent to {request.ToEmail}",
            RenderedHtml = rendered
        };
    }

    /// <summary>
    /// The id is turned into a string for the response, and Tags is handed over as the same list
    /// reference.
    /// </summary>
    private EmailTemplateSummary MapToSummary(EmailTemplate template)
    {
        return new EmailTemplateSummary
        {
            Id = template.Id.ToString(),
            Name = template.Name,
            Category = template.Category,
            Subject = template.Subject,
            Status = template.Status,
            IsSystemTemplate = template.IsSystemTemplate,
            ThumbnailUrl = template.ThumbnailUrl,
            LastUsedUtc = template.LastUsedUtc,
            UsageCount = template.UsageCount,
            Tags = template.Tags,
            CreatedOnUtc = template.CreatedOnUtc,
            UpdatedOnUtc = template.UpdatedOnUtc
        };
    }

    private EmailTemplateDetailResponse MapToDetailResponse(EmailTemplate template)
    {
        var variables = new List<string>();
        // Any exception while parsing VariablesJson, such as malformed JSON or a null string, is
        // swallowed and leaves Variables empty, and JSON null also maps to an empty list. A stored
        // ["first_name","city"] yields those two names, while unparseable text yields [].
        try
        {
            variables = System.Text.Json.JsonSerializer.Deserialize<List<string>>(template.VariablesJson) ?? new List<string>();
        }
        catch { }

        return new EmailTemplateDetailResponse
        {
            Id = template.Id.ToString(),
            Name = template.Name,
            Category = template.Category,
            Subject = template.Subject,
            FromName = template.FromName,
            FromEmail = template.FromEmail,
            ReplyToEmail = template.ReplyToEmail,
            HtmlContent = template.HtmlContent,
            PlainTextContent = template.PlainTextContent,
            DesignJson = template.DesignJson,
            Variables = variables,
            Status = template.Status,
            IsSystemTemplate = template.IsSystemTemplate,
            PreviewText = template.PreviewText,
            ThumbnailUrl = template.ThumbnailUrl,
            LastUsedUtc = template.LastUsedUtc,
            UsageCount = template.UsageCount,
            Tags = template.Tags,
            Notes = template.Notes,
            CreatedOnUtc = template.CreatedOnUtc,
            UpdatedOnUtc = template.UpdatedOnUtc
        };
    }

    /// <summary>
    /// Each key becomes a placeholder in double braces: in the interpolated string every doubled
    /// brace is one literal brace, so key "city" matches "{{city}}". Replace is ordinal and
    /// case-sensitive, every occurrence is replaced, and placeholders with no matching key stay in
    /// the output. For example, "Hi {{name}} from {{city}}" with only city=Lisbon gives "Hi
    /// {{name}} from Lisbon".
    /// </summary>
    private string RenderTemplate(string content, Dictionary<string, string> variables)
    {
        var rendered = content;
        foreach (var kvp in variables)
        {
            rendered = rendered.Replace($"{{{{{kvp.Key}}}}}", kvp.Value);
        }
        return rendered;
    }
}
