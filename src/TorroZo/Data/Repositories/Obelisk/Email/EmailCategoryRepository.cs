using TorroZo.Common.Obelisk.Email;

namespace TorroZo.Data.Repositories.Obelisk.Email;

/// <summary>
/// E-mail categories: the catalogue (records without a message) and the category given to each message (one per message)
/// </summary>
public class EmailCategoryRepository
{
    private readonly DbCentre _dbCentre;

    public EmailCategoryRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The catalogue, by name</summary>
    public Task<List<EmailCategory>> GetCategoriesAsync(CancellationToken cancellationToken = default) =>
        _dbCentre.GetQuery<EmailCategory>().Where(c => c.EmailMessageId == null).OrderBy(c => c.Name).ToListAsync();

    public Task<EmailCategory?> GetByIdAsync(DbObjectId id, CancellationToken cancellationToken = default) =>
        _dbCentre.GetQuery<EmailCategory>().Where(c => c.Id == id).FirstOrDefaultAsync();

    public async Task<EmailCategory> CreateAsync(EmailCategory category, CancellationToken cancellationToken = default)
    {
        if (category.CreatedOnUtc == default) category.CreatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<EmailCategory>().InsertOneAsync(category);
    }

    /// <summary>Replaces the record with the id; false when there is none</summary>
    public Task<bool> UpdateAsync(DbObjectId id, EmailCategory category, CancellationToken cancellationToken = default)
    {
        category.Id = id;
        category.UpdatedOnUtc = DateTime.UtcNow;
        return _dbCentre.GetQuery<EmailCategory>().Where(c => c.Id == id).UpdateOneAsync(category);
    }

    public Task<bool> DeleteAsync(DbObjectId id, CancellationToken cancellationToken = default) =>
        _dbCentre.GetQuery<EmailCategory>().Where(c => c.Id == id).DeleteOneAsync();

    /// <summary>Stores the category of a message in place of the one it had</summary>
    public async Task<EmailCategory> SaveForEmailAsync(EmailCategory category, CancellationToken cancellationToken = default)
    {
        await _dbCentre.GetQuery<EmailCategory>().Where(c => c.EmailMessageId == category.EmailMessageId).DeleteAsync();
        return await CreateAsync(category, cancellationToken);
    }

    /// <summary>The categories given to messages, oldest first, optionally of one type</summary>
    public Task<List<EmailCategory>> GetEmailCategoriesAsync(EmailCategoryType? type = null, CancellationToken cancellationToken = default)
    {
        var query = _dbCentre.GetQuery<EmailCategory>().Where(c => c.EmailMessageId != null);
        if (type != null)
            query.Where(c => c.CategoryType == type.Value);
        return query.OrderBy(c => c.CreatedAt).ToListAsync();
    }
}
