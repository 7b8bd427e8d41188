using TorroZo.Common.Biz.Marketing;

namespace TorroZo.Data.Repositories.Biz.Marketing;

/// <summary>
/// A merchant's e-mail templates
/// </summary>
public class EmailTemplateRepository
{
    private readonly DbCentre _dbCentre;

    public EmailTemplateRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>Stores a new template made by the user and returns it with its Id</summary>
    public Task<EmailTemplate> CreateAsync(EmailTemplate template, DbObjectId userId)
    {
        if (template.CreatedOnUtc == default)
            template.CreatedOnUtc = DateTime.UtcNow;
        template.CreatedBy = userId;
        return _dbCentre.GetQuery<EmailTemplate>().InsertOneAsync(template);
    }

    /// <summary>Writes the whole template over the stored one of its merchant, as changed by the user</summary>
    public async Task<EmailTemplate> UpdateAsync(EmailTemplate template, DbObjectId userId)
    {
        template.UpdatedOnUtc = DateTime.UtcNow;
        template.UpdatedBy = userId;
        await _dbCentre.GetQuery<EmailTemplate>().Where(t => t.Id == template.Id && t.OwnerMerchantId == template.OwnerMerchantId)
            .UpdateOneAsync(template);
        return template;
    }

    public Task<EmailTemplate?> GetByIdAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<EmailTemplate>().Where(t => t.Id == id && t.OwnerMerchantId == merchantId).FirstOrDefaultAsync();

    public Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<EmailTemplate>().Where(t => t.Id == id && t.OwnerMerchantId == merchantId).DeleteOneAsync();

    /// <summary>
    /// The merchant's templates of a category and status whose name or subject contains the search term (any case), with
    /// any of the tags; sorted by sortBy ("created_desc", "name_asc", "usage_count_desc": a field then _asc or _desc;
    /// "created"/"updated" stand for the creation/update time), pages counted from 1 (pageSize &lt;= 0: all); the count
    /// is of every match
    /// </summary>
    public async Task<(List<EmailTemplate> Templates, int TotalCount)> ListAsync(DbObjectId merchantId,
        EmailTemplateCategory? category, EmailTemplateStatus? status, string? searchTerm, List<string>? tags, int page,
        int pageSize, string sortBy)
    {
        TorroZo.Restme.MongoDb.MongoQuery<EmailTemplate> Filtered()
        {
            var q = _dbCentre.GetQuery<EmailTemplate>().Where(t => t.OwnerMerchantId == merchantId);
            if (category is { } c)
                q.Where(t => t.Category == c);
            if (status is { } s)
                q.Where(t => t.Status == s);
            if (!string.IsNullOrWhiteSpace(searchTerm))
            {
                var term = searchTerm.Trim().ToLower();
                q.Where(t => t.Name.ToLower().Contains(term) || t.Subject.ToLower().Contains(term));
            }
            if (tags is { Count: > 0 })
                q.Where(t => t.Tags.Any(tag => tags.Contains(tag)));
            return q;
        }

        var total = (int)await Filtered().CountAsync();
        var descending = sortBy.EndsWith("_desc", StringComparison.OrdinalIgnoreCase);
        var field = sortBy.EndsWith("_desc", StringComparison.OrdinalIgnoreCase) || sortBy.EndsWith("_asc", StringComparison.OrdinalIgnoreCase)
            ? sortBy[..sortBy.LastIndexOf('_')]
            : sortBy;
        field = field.ToLower() switch { "created" => "CreatedOnUtc", "updated" => "UpdatedOnUtc", _ => field };
        var query = Filtered().OrderBy($"{field} {(descending ? "desc" : "asc")}");
        if (descending)
            query.OrderByDescending(t => t.Id);
        else
            query.OrderBy(t => t.Id);
        if (pageSize > 0)
            query.Skip((Math.Max(1, page) - 1) * pageSize).Take(pageSize);
        return (await query.ToListAsync(), total);
    }
}
