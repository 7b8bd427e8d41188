using TorroZo.Common;
using TorroZo.Data.Repositories.System;

namespace TorroZo.Services.SystemSettings;

/// <summary>
/// Service for managing system-wide configuration settings.
/// </summary>
public class SystemSettingService : IOEliteService
{
    private readonly SystemSettingRepository _repository;

    public SystemSettingService(SystemSettingRepository repository)
    {
        _repository = repository;
    }

    /// <summary>
    /// Gets all system settings.
    /// </summary>
    public async Task<List<SystemSetting>> GetAllSettingsAsync()
    {
        return await _repository.GetAllSettingsAsync();
    }

    /// <summary>
    /// Gets a setting by its key.
    /// </summary>
    public async Task<SystemSetting?> GetSettingByKeyAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return null;

        return await _repository.GetSettingByKeyAsync(key);
    }

    /// <summary>
    /// Gets settings by category.
    /// </summary>
    public async Task<List<SystemSetting>> GetSettingsByCategoryAsync(string category)
    {
        if (string.IsNullOrWhiteSpace(category))
            return new List<SystemSetting>();

        return await _repository.GetSettingsByCategoryAsync(category);
    }

    /// <summary>
    /// Creates or updates a system setting.
    /// </summary>
    public async Task<SystemSetting> CreateOrUpdateSettingAsync(SystemSetting setting)
    {
        if (setting == null)
            throw new ArgumentNullException(nameof(setting));

        if (string.IsNullOrWhiteSpace(setting.Key))
            throw new ArgumentException("Setting key is required", nameof(setting));

        // Check if setting already exists
        var existing = await _repository.GetSettingByKeyAsync(setting.Key);
        
        if (existing != null)
        {
            // Update existing setting
            setting.Id = existing.Id;
            setting.CreatedOnUtc = existing.CreatedOnUtc; // Preserve creation date
        }
        else
        {
            // New setting
            setting.Id = DbObjectId.NewId();
            setting.CreatedOnUtc = DateTime.UtcNow;
        }

        setting.ModifiedOnUtc = DateTime.UtcNow;
        setting.Status = EntityStatus.Active;

        return await _repository.SaveAsync(setting);
    }

    /// <summary>
    /// Deletes a system setting.
    /// </summary>
    public async Task<bool> DeleteSettingAsync(string key)
    {
        if (string.IsNullOrWhiteSpace(key))
            return false;

        var setting = await _repository.GetSettingByKeyAsync(key);
        if (setting == null)
            return false;

        return await _repository.DeleteAsync(setting.Id);
    }

    /// <summary>
    /// Searches settings by a search term.
    /// </summary>
    public async Task<List<SystemSetting>> SearchSettingsAsync(string searchTerm)
    {
        if (string.IsNullOrWhiteSpace(searchTerm))
            return await GetAllSettingsAsync();

        return await _repository.SearchSettingsAsync(searchTerm);
    }

    /// <summary>
    /// Bulk updates multiple settings at once.
    /// </summary>
    public async Task<List<SystemSetting>> BulkUpdateSettingsAsync(List<SystemSetting> settings)
    {
        if (settings == null || settings.Count == 0)
            return new List<SystemSetting>();

        var updatedSettings = new List<SystemSetting>();

        foreach (var setting in settings)
        {
            var updated = await CreateOrUpdateSettingAsync(setting);
            updatedSettings.Add(updated);
        }

        return updatedSettings;
    }
}
