using TorroZo.Common.Obelisk.Email;

namespace TorroZo.Data.Repositories.Obelisk.Email;

/// <summary>
/// Tags that can be given to e-mails
/// </summary>
public class EmailTagRepository
{
    private readonly DbCentre _dbCentre;

    public EmailTagRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>All tags, by name</summary>
    public Task<List<EmailTag>> GetAllAsync(CancellationToken cancellationToken = default) =>
        _dbCentre.GetQuery<EmailTag>().OrderBy(t => t.Name).ToListAsync();

    public Task<EmailTag?> GetByIdAsync(DbObjectId id, CancellationToken cancellationToken = default) =>
        _dbCentre.GetQuery<EmailTag>().Where(t => t.Id == id).FirstOrDefaultAsync();

    public async Task<EmailTag> CreateAsync(EmailTag tag, CancellationToken cancellationToken = default)
    {
        if (tag.CreatedOnUtc == default) tag.CreatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<EmailTag>().InsertOneAsync(tag);
    }

    /// <summary>Replaces the tag with the id; false when there is none</summary>
    public Task<bool> UpdateAsync(DbObjectId id, EmailTag tag, CancellationToken cancellationToken = default)
    {
        tag.Id = id;
        tag.UpdatedOnUtc = DateTime.UtcNow;
        return _dbCentre.GetQuery<EmailTag>().Where(t => t.Id == id).UpdateOneAsync(tag);
    }

    public Task<bool> DeleteAsync(DbObjectId id, CancellationToken cancellationToken = default) =>
        _dbCentre.GetQuery<EmailTag>().Where(t => t.Id == id).DeleteOneAsync();
}
