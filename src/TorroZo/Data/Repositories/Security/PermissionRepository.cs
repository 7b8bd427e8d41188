using TorroZo.Common.Security;

namespace TorroZo.Data.Repositories.Security;

/// <summary>
/// The permission catalogue; a deleted permission is kept inactive
/// </summary>
public class PermissionRepository
{
    private readonly DbCentre _dbCentre;

    public PermissionRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The permissions with the ids, active or not, by sort order</summary>
    public async Task<List<Permission>> GetByIdsAsync(List<DbObjectId> ids)
    {
        if (ids == null || ids.Count == 0)
            return new List<Permission>();
        return await _dbCentre.GetQuery<Permission>().Where(p => ids.Contains(p.Id)).OrderBy(p => p.SortOrder).ToListAsync();
    }

    public Task<List<Permission>> GetAllActiveAsync() =>
        _dbCentre.GetQuery<Permission>().Where(p => p.IsActive).OrderBy(p => p.SortOrder).ToListAsync();

    public Task<List<Permission>> GetByCategoryAsync(string category) =>
        _dbCentre.GetQuery<Permission>().Where(p => p.IsActive && p.Category == category).OrderBy(p => p.SortOrder).ToListAsync();

    public Task<List<Permission>> GetByModuleAsync(string module) =>
        _dbCentre.GetQuery<Permission>().Where(p => p.IsActive && p.Module == module).OrderBy(p => p.SortOrder).ToListAsync();

    public Task<Permission?> GetByIdAsync(DbObjectId id) =>
        _dbCentre.GetQuery<Permission>().Where(p => p.Id == id).FirstOrDefaultAsync();

    /// <summary>Whether a permission (active or not, other than excludeId) already holds the code</summary>
    public Task<bool> CodeExistsAsync(string code, DbObjectId? excludeId = null)
    {
        var query = _dbCentre.GetQuery<Permission>().Where(p => p.Code == code);
        if (excludeId != null)
            query.Where(p => p.Id != excludeId.Value);
        return query.AnyAsync();
    }

    public async Task<Permission> CreateAsync(Permission permission)
    {
        if (permission.CreatedOnUtc == default)
            permission.CreatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<Permission>().InsertOneAsync(permission);
    }

    /// <summary>Writes the whole permission over the stored one with the same id</summary>
    public async Task<Permission> UpdateAsync(Permission permission)
    {
        permission.UpdatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<Permission>().Where(p => p.Id == permission.Id).UpdateOneAsync(permission);
        return permission;
    }

    /// <summary>
    /// Inserts the permission, or, when one with its code is stored, writes it over that one (keeping its id) when
    /// overwrite is true and returns the stored one unchanged otherwise
    /// </summary>
    public async Task<Permission> UpsertByCodeAsync(Permission permission, bool overwrite = true)
    {
        var existing = await _dbCentre.GetQuery<Permission>().Where(p => p.Code == permission.Code).FirstOrDefaultAsync();
        if (existing == null)
            return await CreateAsync(permission);
        if (!overwrite)
            return existing;
        permission.Id = existing.Id;
        permission.CreatedOnUtc = existing.CreatedOnUtc;
        return await UpdateAsync(permission);
    }

    /// <summary>Marks the permission inactive; false when it is missing or already inactive</summary>
    public async Task<bool> SoftDeleteAsync(DbObjectId id) =>
        await _dbCentre.GetQuery<Permission>().Where(p => p.Id == id && p.IsActive)
            .Set(p => p.IsActive, false).Set(p => p.UpdatedOnUtc, DateTime.UtcNow).UpdateAsync() > 0;
}
