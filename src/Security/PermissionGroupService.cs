/*
 * Wraps PermissionGroupRepository with a cache-aside layer. Reads by Id, by Code and of the
 * all-active list go through IMemoryCache with a 15-minute absolute expiry. Every write evicts the
 * entries it can make stale. Update and Delete load the stored group first, so the cache entries
 * under its previous Code are evicted along with those under the new values.
 */
using Microsoft.Extensions.Caching.Memory;
using TorroZo.Common.Global;
using TorroZo.Common.Security;
using TorroZo.Common.Interfaces;
using TorroZo.Data.Repositories.Security;


namespace TorroZo.Services.Security;

public class PermissionGroupService : IOEliteService
{
	public OeCore OeCore => oecore;
    private readonly OeCore oecore;
    private readonly PermissionGroupRepository permissionGroupRepository;
    private readonly IMemoryCache cache;
    /// <summary>
    /// Id keys are this prefix plus the Id, and Code keys extend it as "permission_group:code:"
    /// plus the code.
    /// </summary>
    private const string CacheKeyPrefix = "permission_group:";
    private const string CacheKeyAllActive = "permission_groups:all_active";
    private const string CacheKeyByCode = "permission_group:code:";
    /// <summary>
    /// The expiry is absolute, not sliding, so a group read constantly is still reloaded from the
    /// repository every 15 minutes. Changes made without going through this service can be served
    /// stale for up to that long.
    /// </summary>
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(15);

    public PermissionGroupService(OeCore oeCore, PermissionGroupRepository permissionGroupRepository, IMemoryCache cache)
    {
        this.oecore = oeCore;
        this.permissionGroupRepository = permissionGroupRepository;
        this.cache = cache;
    }


    /// <summary>
    /// Get permission group by ID with caching
    /// </summary>
    public async Task<PermissionGroup?> GetByIdAsync(DbObjectId id)
    {
        var cacheKey = $"{CacheKeyPrefix}{id}";

        // GetOrCreateAsync stores whatever the factory returns, including null. A lookup for an Id
        // that does not exist keeps returning null until the entry expires or is evicted.
        return await cache.GetOrCreateAsync(cacheKey, async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = CacheDuration;
            return await permissionGroupRepository.GetByIdAsync(id);
        });
    }

    /// <summary>
    /// Get permission group by code with caching
    /// </summary>
    public async Task<PermissionGroup?> GetByCodeAsync(string code)
    {
        var cacheKey = $"{CacheKeyByCode}{code}";

        return await cache.GetOrCreateAsync(cacheKey, async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = CacheDuration;
            return await permissionGroupRepository.GetByCodeAsync(code);
        });
    }

    /// <summary>
    /// Get all active permission groups with caching
    /// </summary>
    public async Task<List<PermissionGroup>> GetAllActiveAsync()
    {
        return await cache.GetOrCreateAsync(CacheKeyAllActive, async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = CacheDuration;
            return await permissionGroupRepository.GetAllActiveAsync();
        });
    }

    /// <summary>
    /// Create a new permission group
    /// </summary>
    public async Task<PermissionGroup?> CreateAsync(PermissionGroup group)
    {
        var result = await permissionGroupRepository.CreateAsync(group);
        // Clears the all-active list so the new group appears in it on the next read. It also
        // clears the Id and Code keys taken from the group as passed in.
        EvictCache(group);

        return result;
    }

    /// <summary>
    /// Update an existing permission group
    /// </summary>
    public async Task<PermissionGroup?> UpdateAsync(PermissionGroup group)
    {
        // Reads the stored group before updating. Without this, renaming a group's Code would
        // leave its old code key returning the outdated group until the entry expired.
        var previous = await permissionGroupRepository.GetByIdAsync(group.Id);
        var result = await permissionGroupRepository.UpdateAsync(group);
        EvictCache(previous);
        EvictCache(group);

        return result;
    }

    /// <summary>
    /// Delete a permission group
    /// </summary>
    public async Task<bool> DeleteAsync(DbObjectId id)
    {
        var previous = await permissionGroupRepository.GetByIdAsync(id);
        var result = await permissionGroupRepository.DeleteAsync(id);
        // If the group does not exist, previous is null. The all-active list is still evicted.
        EvictCache(previous);

        return result;
    }

    /// <summary>
    /// Evict the cached reads a write to the group makes stale
    /// </summary>
    private void EvictCache(PermissionGroup? group)
    {
        // The all-active list is evicted before the null check, so every write clears it, even
        // when no group is known.
        cache.Remove(CacheKeyAllActive);
        if (group == null) return;
        cache.Remove($"{CacheKeyPrefix}{group.Id}");
        cache.Remove($"{CacheKeyByCode}{group.Code}");
    }
}
