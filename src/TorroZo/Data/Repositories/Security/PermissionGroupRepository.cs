using TorroZo.Common.Security;

namespace TorroZo.Data.Repositories.Security;

/// <summary>
/// Groups of permissions shown together (one per catalogue category when seeded); a deleted group is kept inactive
/// </summary>
public class PermissionGroupRepository
{
    private readonly DbCentre _dbCentre;

    public PermissionGroupRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public Task<PermissionGroup?> GetByIdAsync(DbObjectId id) =>
        _dbCentre.GetQuery<PermissionGroup>().Where(g => g.Id == id).FirstOrDefaultAsync();

    public Task<PermissionGroup?> GetByCodeAsync(string code) =>
        _dbCentre.GetQuery<PermissionGroup>().Where(g => g.Code == code).FirstOrDefaultAsync();

    public Task<List<PermissionGroup>> GetAllActiveAsync() =>
        _dbCentre.GetQuery<PermissionGroup>().Where(g => g.IsActive).OrderBy(g => g.SortOrder).ToListAsync();

    public async Task<PermissionGroup?> CreateAsync(PermissionGroup group)
    {
        if (group.CreatedOnUtc == default)
            group.CreatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<PermissionGroup>().InsertOneAsync(group);
    }

    /// <summary>Writes the whole group over the stored one with the same id; null when there is none</summary>
    public async Task<PermissionGroup?> UpdateAsync(PermissionGroup group)
    {
        group.UpdatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<PermissionGroup>().Where(g => g.Id == group.Id).UpdateOneAsync(group) ? group : null;
    }

    /// <summary>Marks the group inactive; false when it is missing or already inactive</summary>
    public async Task<bool> DeleteAsync(DbObjectId id) =>
        await _dbCentre.GetQuery<PermissionGroup>().Where(g => g.Id == id && g.IsActive)
            .Set(g => g.IsActive, false).Set(g => g.UpdatedOnUtc, DateTime.UtcNow).UpdateAsync() > 0;

    /// <summary>
    /// Inserts the group, or, when one with its code is stored, writes it over that one (keeping its id) when overwrite
    /// is true and returns the stored one unchanged otherwise
    /// </summary>
    public async Task<PermissionGroup> UpsertByCodeAsync(PermissionGroup group, bool overwrite = true)
    {
        var existing = await GetByCodeAsync(group.Code);
        if (existing == null)
            return await CreateAsync(group);
        if (!overwrite)
            return existing;
        group.Id = existing.Id;
        group.CreatedOnUtc = existing.CreatedOnUtc;
        return await UpdateAsync(group);
    }
}
