using TorroZo.Common.Security;
using TorroZo.Data.Repositories.Security;

namespace TorroZo.Services.Security;

public class StaffImpersonationPermissionService : IOEliteService
{
    private readonly StaffImpersonationPermissionRepository _permissionRepository;
    
    public StaffImpersonationPermissionService(
        StaffImpersonationPermissionRepository permissionRepository)
    {
        _permissionRepository = permissionRepository;
    }
    
    /// <summary>
    /// Check if a staff contact has permission to impersonate a specific merchant
    /// </summary>
    public async Task<StaffImpersonationPermission?> CheckImpersonationPermissionAsync(
        DbObjectId staffContactId, 
        DbObjectId targetMerchantId)
    {
        return await _permissionRepository.GetPermissionAsync(staffContactId, targetMerchantId);
    }
    
    /// <summary>
    /// Grant impersonation permission to a staff contact
    /// </summary>
    public async Task<StaffImpersonationPermission> GrantPermissionAsync(
        DbObjectId staffContactId,
        DbObjectId targetMerchantId,
        StaffImpersonationAccessLevel accessLevel,
        DbObjectId? grantedByContactId = null,
        string? reason = null,
        DateTime? validFromUtc = null,
        DateTime? validUntilUtc = null,
        DbObjectId? allowedTargetContactId = null)
    {
        return await _permissionRepository.GrantPermissionAsync(
            staffContactId, 
            targetMerchantId, 
            accessLevel, 
            grantedByContactId, 
            reason,
            validFromUtc,
            validUntilUtc,
            allowedTargetContactId);
    }
    
    /// <summary>
    /// Revoke impersonation permission from a staff contact
    /// </summary>
    public async Task<bool> RevokePermissionAsync(
        DbObjectId staffContactId, 
        DbObjectId targetMerchantId)
    {
        return await _permissionRepository.RevokePermissionAsync(staffContactId, targetMerchantId);
    }
    
    /// <summary>
    /// Get all active impersonation permissions for a staff contact
    /// </summary>
    public async Task<List<StaffImpersonationPermission>> GetStaffPermissionsAsync(
        DbObjectId staffContactId)
    {
        return await _permissionRepository.GetActivePermissionsForStaffAsync(staffContactId);
    }
    
    /// <summary>
    /// Get all impersonation permissions for a merchant (who can access this merchant)
    /// </summary>
    public async Task<List<StaffImpersonationPermission>> GetMerchantPermissionsAsync(
        DbObjectId targetMerchantId)
    {
        return await _permissionRepository.GetActivePermissionsForMerchantAsync(targetMerchantId);
    }
    
    /// <summary>
    /// Bulk grant permissions - useful for granting multiple merchants to a staff contact
    /// </summary>
    public async Task<List<StaffImpersonationPermission>> BulkGrantPermissionsAsync(
        List<DbObjectId> staffContactIds,
        List<DbObjectId> targetMerchantIds,
        StaffImpersonationAccessLevel accessLevel,
        DbObjectId? grantedByContactId = null,
        string? reason = null,
        DateTime? validFromUtc = null,
        DateTime? validUntilUtc = null)
    {
        var permissions = new List<StaffImpersonationPermission>();
        
        foreach (var staffId in staffContactIds)
        {
            foreach (var targetMerchantId in targetMerchantIds)
            {
                var permission = await GrantPermissionAsync(
                    staffId, 
                    targetMerchantId, 
                    accessLevel, 
                    grantedByContactId, 
                    reason,
                    validFromUtc,
                    validUntilUtc);
                permissions.Add(permission);
            }
        }
        
        return permissions;
    }

    /// <summary>
    /// Check if a staff contact has any active impersonation permissions at all
    /// Used to determine if impersonation mode is available for the staff member
    /// </summary>
    public async Task<bool> HasAnyImpersonationPermissionsAsync(DbObjectId staffContactId)
    {
        var permissions = await GetStaffPermissionsAsync(staffContactId);
        return permissions.Any(p => p.AccessLevel != StaffImpersonationAccessLevel.None);
    }
    
    /// <summary>
    /// Get permission by ID for editing
    /// </summary>
    public async Task<StaffImpersonationPermission> GetPermissionByIdAsync(DbObjectId permissionId)
    {
        return await _permissionRepository.GetByIdAsync(permissionId);
    }
    
    /// <summary>
    /// Get all impersonation permissions with filtering and pagination
    /// </summary>
    public async Task<List<StaffImpersonationPermission>> GetAllPermissionsWithFilteringAsync(
        DbObjectId? staffContactId = null,
        DbObjectId? targetMerchantId = null,
        StaffImpersonationAccessLevel? accessLevel = null,
        bool? isActive = null)
    {
        return await _permissionRepository.GetAllWithFilteringAsync(
            staffContactId, targetMerchantId, accessLevel, isActive);
    }
    
    /// <summary>
    /// Update an existing impersonation permission
    /// </summary>
    public async Task<StaffImpersonationPermission> UpdatePermissionAsync(
        DbObjectId permissionId,
        StaffImpersonationAccessLevel? accessLevel = null,
        string? reason = null,
        DateTime? validFromUtc = null,
        DateTime? validUntilUtc = null,
        DbObjectId? allowedTargetContactId = null,
        bool? isActive = null)
    {
        return await _permissionRepository.UpdatePermissionAsync(
            permissionId,
            accessLevel,
            reason,
            validFromUtc,
            validUntilUtc,
            allowedTargetContactId,
            isActive);
    }
}
