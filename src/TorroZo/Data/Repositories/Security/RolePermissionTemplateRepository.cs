using TorroZo.Common.Platform;
using TorroZo.Common.Security;

namespace TorroZo.Data.Repositories.Security;

/// <summary>
/// The permissions each platform role carries; a deleted template is kept inactive and no longer counts
/// </summary>
public class RolePermissionTemplateRepository
{
    private readonly DbCentre _dbCentre;

    public RolePermissionTemplateRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public Task<List<RolePermissionTemplate>> GetAllActiveAsync() =>
        _dbCentre.GetQuery<RolePermissionTemplate>().Where(t => t.IsActive).OrderBy(t => t.Role).ToListAsync();

    /// <summary>The role's active template; null when it has none</summary>
    public Task<RolePermissionTemplate?> GetByRoleAsync(PlatformRole role) =>
        _dbCentre.GetQuery<RolePermissionTemplate>().Where(t => t.Role == role && t.IsActive)
            .OrderByDescending(t => t.CreatedOnUtc).FirstOrDefaultAsync();

    public async Task<RolePermissionTemplate> CreateAsync(RolePermissionTemplate template)
    {
        if (template.CreatedOnUtc == default)
            template.CreatedOnUtc = DateTime.UtcNow;
        if (template.ModifiedOnUtc == default)
            template.ModifiedOnUtc = template.CreatedOnUtc;
        return await _dbCentre.GetQuery<RolePermissionTemplate>().InsertOneAsync(template);
    }

    /// <summary>Writes the whole template over the stored one with the same id</summary>
    public async Task<RolePermissionTemplate> UpdateAsync(RolePermissionTemplate template)
    {
        template.UpdatedOnUtc = template.ModifiedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<RolePermissionTemplate>().Where(t => t.Id == template.Id).UpdateOneAsync(template);
        return template;
    }

    /// <summary>
    /// Inserts the template, or, when the role has one stored (the active one first), writes it over that one (keeping
    /// its id) when overwrite is true and returns the stored one unchanged otherwise
    /// </summary>
    public async Task<RolePermissionTemplate> UpsertByRoleAsync(RolePermissionTemplate template, bool overwrite = true)
    {
        var existing = await _dbCentre.GetQuery<RolePermissionTemplate>().Where(t => t.Role == template.Role)
            .OrderByDescending(t => t.IsActive).OrderByDescending(t => t.CreatedOnUtc).FirstOrDefaultAsync();
        if (existing == null)
            return await CreateAsync(template);
        if (!overwrite)
            return existing;
        template.Id = existing.Id;
        template.CreatedOnUtc = existing.CreatedOnUtc;
        return await UpdateAsync(template);
    }
}
