using Microsoft.Extensions.Caching.Memory;
using TorroZo.Common.Core.Accounts;
using TorroZo.Common.Global;
using TorroZo.Common.Platform;
using TorroZo.Common.Security;
using TorroZo.Data.Repositories.Security;
using TorroZo.Data.Repositories.Core.Accounts;

namespace TorroZo.Services.Security;

/// <summary>
/// Service for managing permissions
/// Handles permission checking, CRUD operations, grant/revoke, and caching
/// </summary>
public class PermissionService : IOEliteService
{
   private readonly OeCore _oeCore;
   private readonly PermissionRepository _permissionRepo;
   private readonly RolePermissionTemplateRepository _roleTemplateRepo;
   private readonly AuthCredentialsRepository _authCredentialsRepo;
   private readonly PermissionAuditService _auditService;
   private readonly ContactRepository _contactRepository;
   private readonly IMemoryCache _cache;

    private const string CacheKeyUserPermissions = "user_permissions:";

    // Cache duration for effective user permissions
    private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(15);

    public OeCore OeCore => _oeCore;

    public PermissionService(
      OeCore oeCore,
        PermissionRepository permissionRepo,
        PermissionGroupRepository permissionGroupRepo,
        RolePermissionTemplateRepository roleTemplateRepo,
        AuthCredentialsRepository authCredentialsRepo,
        PermissionAuditService auditService,
        ContactRepository contactRepository,
        IMemoryCache cache)
    {
      _oeCore = oeCore;
        _permissionRepo = permissionRepo;
        _roleTemplateRepo = roleTemplateRepo;
        _authCredentialsRepo = authCredentialsRepo;
        _auditService = auditService;
        _contactRepository = contactRepository;
        _cache = cache;
    }

    #region Permission Checking & Effective Permissions

    /// <summary>
    /// Get all permission IDs that a user has (role template + granted - revoked)
    /// Uses IDs instead of codes
    /// </summary>
    public async Task<List<string>> GetUserPermissionIdsAsync(DbObjectId contactId, PlatformRole role)
    {
        var permissions = await GetUserEffectivePermissionsAsync(contactId, role);
        return permissions.Select(p => p.Id!.ToString()).ToList();
    }

    /// <summary>
    /// Get all effective permission codes that a user has (role template + granted - revoked)
    /// LEGACY: Consider migrating to GetUserPermissionIdsAsync for better performance
    /// </summary>
    [Obsolete("Use GetUserPermissionIdsAsync instead. Codes can change, IDs are stable.")]
    public async Task<List<string>> GetUserPermissionCodesAsync(DbObjectId contactId, PlatformRole role)
    {
        var permissions = await GetUserEffectivePermissionsAsync(contactId, role);
        return permissions.Select(p => p.Code).ToList();
    }

    /// <summary>
    /// Get all effective permissions as full Permission objects
    /// </summary>
    public async Task<List<Permission>> GetUserEffectivePermissionsAsync(DbObjectId contactId, PlatformRole role)
    {
        var cacheKey = $"{CacheKeyUserPermissions}{contactId}:{role}";

        return await _cache.GetOrCreateAsync(cacheKey, async entry =>
        {
            entry.AbsoluteExpirationRelativeToNow = CacheDuration;

            // 1. Get role template permissions (IDs)
            var template = await _roleTemplateRepo.GetByRoleAsync(role);
            var rolePermissionIds = template?.PermissionIds ?? new List<DbObjectId>();

            // 2. Get auth credentials for user-specific grants/revokes (IDs)
            var authCredentials = await _authCredentialsRepo.GetByContactIdAsync(contactId);
            var grantedPermissionIds = authCredentials?.GrantedPermissionIds ?? new List<DbObjectId>();
            var revokedPermissionIds = authCredentials?.RevokedPermissionIds ?? new List<DbObjectId>();

            // 3. Calculate effective permission IDs: (Role + Granted) - Revoked
            var effectivePermissionIds = rolePermissionIds
                .Union(grantedPermissionIds)
                .Except(revokedPermissionIds)
                .Distinct()
                .ToList();

            // 4. Get full permission objects
            var permissions = await _permissionRepo.GetByIdsAsync(effectivePermissionIds);

            // Filter out inactive permissions
            return permissions.Where(p => p.IsActive).ToList();
        });
    }

    /// <summary>
    /// Check if user has a specific permission
    /// </summary>
    public async Task<bool> UserHasPermissionAsync(DbObjectId contactId, PlatformRole role, string permissionCode)
    {
        var permissions = await GetUserEffectivePermissionsAsync(contactId, role);

        // GlobalAdmin has wildcard "*" which grants all permissions
        if (permissions.Any(p => p.Code == "*"))
        {
            return true;
        }

        return permissions.Any(p => p.Code == permissionCode);
    }

    /// <summary>
    /// Check if user has ALL of the specified permissions
    /// </summary>
    public async Task<bool> UserHasAllPermissionsAsync(DbObjectId contactId, PlatformRole role, List<string> permissionCodes)
    {
        var permissions = await GetUserEffectivePermissionsAsync(contactId, role);
        var userCodes = permissions.Select(p => p.Code).ToList();

        // GlobalAdmin has wildcard "*" which grants all permissions
        if (userCodes.Contains("*"))
        {
            return true;
        }

        return permissionCodes.All(code => userCodes.Contains(code));
    }

    /// <summary>
    /// Check if user has ANY of the specified permissions
    /// </summary>
    public async Task<bool> UserHasAnyPermissionAsync(DbObjectId contactId, PlatformRole role, List<string> permissionCodes)
    {
        var permissions = await GetUserEffectivePermissionsAsync(contactId, role);
        var userCodes = permissions.Select(p => p.Code).ToList();

        // GlobalAdmin has wildcard "*" which grants all permissions
        if (userCodes.Contains("*"))
        {
            return true;
        }

        return permissionCodes.Any(code => userCodes.Contains(code));
    }

    #endregion

    #region Grant/Revoke Operations

    /// <summary>
    /// Grant additional permissions to a user
    /// </summary>
    public async Task GrantPermissionsToUserAsync(
        DbObjectId contactId,
        List<DbObjectId> permissionIds,
        DbObjectId? performedBy = null,
        string? reason = null,
        string? ipAddress = null,
        string? userAgent = null)
    {
        var authCredentials = await _authCredentialsRepo.GetByContactIdAsync(contactId);
        if (authCredentials == null)
        {
            throw new InvalidOperationException($"Auth credentials not found for contact {contactId}");
        }

        // Get contact info for audit
        var contact = (await _contactRepository.GetContactsAsync(new() { ContactId = contactId })).FirstOrDefault();
        var contactEmail = contact?.PrimaryEmail ?? string.Empty;
        var merchantId = contact?.AssociatedMerchantId;

        // Get performer info for audit
        Contact? performer = null;
        string? performerEmail = null;
        if (performedBy.HasValue)
        {
            performer = (await _contactRepository.GetContactsAsync(new() { ContactId = performedBy.Value })).FirstOrDefault();
            performerEmail = performer?.PrimaryEmail;
        }

        // Add to granted list, remove from revoked list
        var currentGranted = authCredentials.GrantedPermissionIds ?? new List<DbObjectId>();
        authCredentials.GrantedPermissionIds = currentGranted.Union(permissionIds).Distinct().ToList();
        authCredentials.RevokedPermissionIds = authCredentials.RevokedPermissionIds?.Except(permissionIds).ToList() ?? new List<DbObjectId>();
        authCredentials.PermissionsLastModifiedUtc = DateTime.UtcNow;

        await _authCredentialsRepo.UpdateAsync(authCredentials);

        // Log the action
        await _auditService.LogPermissionGrantedAsync(contactId, contactEmail, permissionIds, performedBy, performerEmail, reason, ipAddress, userAgent, merchantId);

        // Invalidate cache
        InvalidateUserCache(contactId);
    }

    /// <summary>
    /// Revoke specific permissions from a user
    /// </summary>
    public async Task RevokePermissionsFromUserAsync(
        DbObjectId contactId,
        List<DbObjectId> permissionIds,
        DbObjectId? performedBy = null,
        string? reason = null,
        string? ipAddress = null,
        string? userAgent = null)
    {
        var authCredentials = await _authCredentialsRepo.GetByContactIdAsync(contactId);
        if (authCredentials == null)
        {
            throw new InvalidOperationException($"Auth credentials not found for contact {contactId}");
        }

        // Get contact info for audit
        var contact = (await _contactRepository.GetContactsAsync(new() { ContactId = contactId })).FirstOrDefault();
        var contactEmail = contact?.PrimaryEmail ?? string.Empty;
        var merchantId = contact?.AssociatedMerchantId;

        // Get performer info for audit
        Contact? performer = null;
        string? performerEmail = null;
        if (performedBy.HasValue)
        {
            performer = (await _contactRepository.GetContactsAsync(new() { ContactId = performedBy.Value })).FirstOrDefault();
            performerEmail = performer?.PrimaryEmail;
        }

        // Add to revoked list, remove from granted list
        var currentRevoked = authCredentials.RevokedPermissionIds ?? new List<DbObjectId>();
        authCredentials.RevokedPermissionIds = currentRevoked.Union(permissionIds).Distinct().ToList();
        authCredentials.GrantedPermissionIds = authCredentials.GrantedPermissionIds?.Except(permissionIds).ToList() ?? new List<DbObjectId>();
        authCredentials.PermissionsLastModifiedUtc = DateTime.UtcNow;

        await _authCredentialsRepo.UpdateAsync(authCredentials);

        // Log the action
        await _auditService.LogPermissionRevokedAsync(contactId, contactEmail, permissionIds, performedBy, performerEmail, reason, ipAddress, userAgent, merchantId);

        // Invalidate cache
        InvalidateUserCache(contactId);
    }

    /// <summary>
    /// Reset user permissions to role defaults
    /// </summary>
    public async Task ResetUserPermissionsAsync(
        DbObjectId contactId,
        PlatformRole role,
        DbObjectId? performedBy = null,
        string? reason = null,
        string? ipAddress = null,
        string? userAgent = null)
    {
        var authCredentials = await _authCredentialsRepo.GetByContactIdAsync(contactId);
        if (authCredentials == null)
        {
            throw new InvalidOperationException($"Auth credentials not found for contact {contactId}");
        }

        // Get contact info for audit
        var contact = (await _contactRepository.GetContactsAsync(new() { ContactId = contactId })).FirstOrDefault();
        var contactEmail = contact?.PrimaryEmail ?? string.Empty;
        var merchantId = contact?.AssociatedMerchantId;

        // Get performer info for audit
        Contact? performer = null;
        string? performerEmail = null;
        if (performedBy.HasValue)
        {
            performer = (await _contactRepository.GetContactsAsync(new() { ContactId = performedBy.Value })).FirstOrDefault();
            performerEmail = performer?.PrimaryEmail;
        }

        // Get role template
        var template = await _roleTemplateRepo.GetByRoleAsync(role);
        var newPermissionIds = template?.PermissionIds ?? new List<DbObjectId>();

        // Clear custom grants and revokes
        authCredentials.GrantedPermissionIds = new List<DbObjectId>();
        authCredentials.RevokedPermissionIds = new List<DbObjectId>();
        authCredentials.PermissionsLastModifiedUtc = DateTime.UtcNow;

        await _authCredentialsRepo.UpdateAsync(authCredentials);

        // Log the action
        await _auditService.LogPermissionsResetAsync(contactId, contactEmail, newPermissionIds, performedBy, performerEmail, reason, ipAddress, userAgent, merchantId);

        // Invalidate cache
        InvalidateUserCache(contactId);
    }

    /// <summary>
    /// Get user's permission breakdown (role + granted + revoked = effective)
    /// </summary>
    public async Task<UserPermissionBreakdown> GetUserPermissionBreakdownAsync(DbObjectId contactId, PlatformRole role)
    {
        // Get role template permissions
        var template = await _roleTemplateRepo.GetByRoleAsync(role);
        var rolePermissions = template != null
            ? await _permissionRepo.GetByIdsAsync(template.PermissionIds)
            : new List<Permission>();

        // Get auth credentials for user-specific grants/revokes
        var authCredentials = await _authCredentialsRepo.GetByContactIdAsync(contactId);
        var grantedPermissions = authCredentials?.GrantedPermissionIds != null
            ? await _permissionRepo.GetByIdsAsync(authCredentials.GrantedPermissionIds)
            : new List<Permission>();
        var revokedPermissions = authCredentials?.RevokedPermissionIds != null
            ? await _permissionRepo.GetByIdsAsync(authCredentials.RevokedPermissionIds)
            : new List<Permission>();

        // Calculate effective permissions: (Role + Granted) - Revoked
        var effectivePermissions = await GetUserEffectivePermissionsAsync(contactId, role);

        return new UserPermissionBreakdown
        {
            Role = role,
            RolePermissions = rolePermissions,
            GrantedPermissions = grantedPermissions,
            RevokedPermissions = revokedPermissions,
            EffectivePermissions = effectivePermissions
        };
    }

    #endregion

    #region Permission Management (CRUD)

    /// <summary>
    /// Get all active permissions
    /// </summary>
    public async Task<List<Permission>> GetAllPermissionsAsync()
    {
        return await _permissionRepo.GetAllActiveAsync();
    }

    /// <summary>
    /// Get permissions by category
    /// </summary>
    public async Task<List<Permission>> GetPermissionsByCategoryAsync(string category)
    {
        return await _permissionRepo.GetByCategoryAsync(category);
    }

    /// <summary>
    /// Get permissions by module
    /// </summary>
    public async Task<List<Permission>> GetPermissionsByModuleAsync(string module)
    {
        return await _permissionRepo.GetByModuleAsync(module);
    }

    /// <summary>
    /// Get permission by ID
    /// </summary>
    public async Task<Permission> GetPermissionByIdAsync(DbObjectId id)
    {
        return await _permissionRepo.GetByIdAsync(id);
    }

    /// <summary>
    /// Create a new permission
    /// </summary>
    public async Task<Permission> CreatePermissionAsync(Permission permission)
    {
        if (await _permissionRepo.CodeExistsAsync(permission.Code))
        {
            throw new InvalidOperationException($"Permission code '{permission.Code}' already exists.");
        }
        return await _permissionRepo.CreateAsync(permission);
    }

    /// <summary>
    /// Update a permission (respects protection level)
    /// </summary>
    public async Task<Permission> UpdatePermissionAsync(Permission permission)
    {
        var existing = await _permissionRepo.GetByIdAsync(permission.Id!);
        if (existing == null)
        {
            throw new InvalidOperationException($"Permission {permission.Id} not found.");
        }

        // Protection: Cannot change Code for protected permissions
        if (existing.IsCodeProtected && permission.Code != existing.Code)
        {
            throw new InvalidOperationException($"Permission code '{existing.Code}' is protected and cannot be renamed.");
        }

        // Check code uniqueness if code changed
        if (permission.Code != existing.Code && await _permissionRepo.CodeExistsAsync(permission.Code, permission.Id))
        {
            throw new InvalidOperationException($"Permission code '{permission.Code}' already exists.");
        }

        return await _permissionRepo.UpdateAsync(permission);
    }

    /// <summary>
    /// Delete (soft delete) a permission (respects protection level)
    /// </summary>
    public async Task<bool> DeletePermissionAsync(DbObjectId id)
    {
        var permission = await _permissionRepo.GetByIdAsync(id);
        if (permission == null) return false;

        // Protection: Cannot delete system-protected permissions
        if (permission.IsSystemProtected || permission.ProtectionLevel >= PermissionProtectionLevel.System)
        {
            throw new InvalidOperationException($"Permission '{permission.Code}' is system-protected and cannot be deleted.");
        }

        return await _permissionRepo.SoftDeleteAsync(id);
    }

    #endregion

    #region Role Permission Templates

    /// <summary>
    /// Update role permission template
    /// </summary>
    public async Task<RolePermissionTemplate> UpdateRolePermissionsAsync(PlatformRole role, List<DbObjectId> permissionIds, DbObjectId? modifiedBy = null)
    {
        // Special protection for GlobalAdmin role (9999)
        if (role == PlatformRole.GlobalAdmin)
        {
            await ValidateGlobalAdminPermissions(permissionIds);
        }

        var template = await _roleTemplateRepo.GetByRoleAsync(role);

        if (template == null)
        {
            template = new RolePermissionTemplate
            {
                Role = role,
                PermissionIds = permissionIds,
                ModifiedBy = modifiedBy
            };
            return await _roleTemplateRepo.CreateAsync(template);
        }
        else
        {
            template.PermissionIds = permissionIds;
            template.ModifiedBy = modifiedBy;
            return await _roleTemplateRepo.UpdateAsync(template);
        }
    }

    /// <summary>
    /// Validate GlobalAdmin role has minimum required permissions
    /// GlobalAdmin should retain all critical management permissions
    /// </summary>
    private async Task ValidateGlobalAdminPermissions(List<DbObjectId> permissionIds)
    {
        var permissions = await _permissionRepo.GetByIdsAsync(permissionIds);

        // Check for critical assignment-protected permissions
        var protectedPermissions = permissions.Where(p => p.IsAssignmentProtected).ToList();

        // Get all assignment-protected permissions from database
        var allProtectedPermissions = (await _permissionRepo.GetAllActiveAsync())
            .Where(p => p.IsAssignmentProtected)
            .ToList();

        // Find missing protected permissions
        var missingProtected = allProtectedPermissions
            .Where(p => !permissionIds.Contains(p.Id!))
            .ToList();

        if (missingProtected.Any())
        {
            throw new InvalidOperationException(
                $"GlobalAdmin role must retain critical permissions: {string.Join(", ", missingProtected.Select(p => p.Code))}");
        }
    }

    #endregion

    #region Cache Management

    /// <summary>
    /// Invalidate permission cache for a specific user (under every role)
    /// </summary>
    public void InvalidateUserCache(DbObjectId contactId)
    {
        foreach (var role in Enum.GetValues<PlatformRole>())
            _cache.Remove($"{CacheKeyUserPermissions}{contactId}:{role}");
    }

    /// <summary>
    /// Invalidate all user permission caches (e.g., when role template changes)
    /// Cache will expire naturally within 15 minutes
    /// </summary>
    public void InvalidateAllUserCaches()
    {
        OeCore.LogWarning("Role template changed - user permission caches will refresh within 15 minutes");
    }

    /// <summary>
    /// Invalidates all permission-related caches (for migration or bulk updates)
    /// </summary>
    public async Task InvalidateAllCachesAsync()
    {
        try
        {
            foreach (var role in Enum.GetValues<PlatformRole>())
            {
                _cache.Remove($"role_template:{role}");
            }
            _cache.Remove("permissions:all");

            // Individual user permission caches will expire naturally

            OeCore.LogInformation("All permission caches invalidated successfully");
            await Task.CompletedTask;
        }
        catch (Exception ex)
        {
            OeCore.LogError($"Error invalidating permission caches: {ex.Message}", ex);
            throw;
        }
    }

    #endregion
}
