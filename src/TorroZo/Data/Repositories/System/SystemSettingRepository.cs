using TorroZo.Common;

namespace TorroZo.Data.Repositories.System;

/// <summary>
/// Key/value system settings, filed under categories
/// </summary>
public class SystemSettingRepository
{
    private readonly DbCentre _dbCentre;

    public SystemSettingRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>Every setting, by category then key</summary>
    public Task<List<SystemSetting>> GetAllSettingsAsync() =>
        _dbCentre.GetQuery<SystemSetting>().OrderBy(s => s.Category).OrderBy(s => s.Key).ToListAsync();

    public Task<SystemSetting?> GetSettingByKeyAsync(string key) =>
        _dbCentre.GetQuery<SystemSetting>().Where(s => s.Key == key).FirstOrDefaultAsync();

    public Task<List<SystemSetting>> GetSettingsByCategoryAsync(string category) =>
        _dbCentre.GetQuery<SystemSetting>().Where(s => s.Category == category).OrderBy(s => s.Key).ToListAsync();

    /// <summary>Settings whose key, value, category or description holds the term, ignoring case</summary>
    public Task<List<SystemSetting>> SearchSettingsAsync(string term)
    {
        var lower = term.ToLowerInvariant();
        return _dbCentre.GetQuery<SystemSetting>()
            .Where(s => s.Key.ToLower().Contains(lower) || s.Value.ToLower().Contains(lower) ||
                        s.Category.ToLower().Contains(lower) || s.Description.ToLower().Contains(lower))
            .OrderBy(s => s.Category).OrderBy(s => s.Key).ToListAsync();
    }

    /// <summary>Stores the setting under its Id, replacing the one stored there or adding it</summary>
    public async Task<SystemSetting> SaveAsync(SystemSetting setting)
    {
        if (setting.CreatedOnUtc == default)
            setting.CreatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<SystemSetting>().ReplaceAsync(setting);
        return setting;
    }

    public Task<bool> DeleteAsync(DbObjectId id) =>
        _dbCentre.GetQuery<SystemSetting>().Where(s => s.Id == id).DeleteOneAsync();
}
