/*
 * Manages one permission template per platform role: it reads, creates, updates, soft-deletes and
 * copies templates through the template repository, and checks permission IDs against the
 * permission repository before a create or update is written. Each write first looks the template
 * up by role, so create and duplicate refuse a role that already has one, while update needs the
 * role to have one. GlobalAdmin has extra rules: an update must keep every active
 * assignment-protected permission, and deletion is refused outright. Timestamps come from UTC now,
 * and the acting contact goes into ModifiedBy.
 */
using TorroZo.Common.Global;
using TorroZo.Common.Platform;
using TorroZo.Common.Security;
using TorroZo.Data.Repositories.Security;

namespace TorroZo.Services.Security;

public class RoleTemplateService : IOEliteService
{
    private readonly OeCore                     _oeCore;
    private readonly RolePermissionTemplateRepository _roleTemplateRepository;
    private readonly PermissionRepository       _permissionRepository;

    /// <summary>
    /// Exposes the core object that was passed to the constructor.
    /// </summary>
    public OeCore OeCore => _oeCore;
    
    public RoleTemplateService(
        OeCore                     oeCore,
        RolePermissionTemplateRepository roleTemplateRepo,
        PermissionRepository       permissionRepo,
        PermissionAuditService     auditService)
    {
        _oeCore                 = oeCore;
        _roleTemplateRepository = roleTemplateRepo;
        _permissionRepository   = permissionRepo;
    }
    
    public async Task<List<RolePermissionTemplate>> GetAllRoleTemplatesAsync()
    {
        return await _roleTemplateRepository.GetAllActiveAsync();
    }
    
    /// <summary>
    /// Returns null when the role has no template; the write methods below rely on this to tell
    /// whether a template exists.
    /// </summary>
    public async Task<RolePermissionTemplate> GetRoleTemplateAsync(PlatformRole role)
    {
        return await _roleTemplateRepository.GetByRoleAsync(role);
    }
    
    public async Task<RolePermissionTemplate> CreateRoleTemplateAsync(
        PlatformRole role,
        List<DbObjectId> permissionIds,
        string description = null,
        DbObjectId? createdBy = null)
    {
        // Validate that role doesn't already exist
        var existing = await _roleTemplateRepository.GetByRoleAsync(role);
        // A non-null result means the role is taken, so creating again is refused instead of
        // producing a second template for the same role.
        if (existing != null)
        {
            throw new InvalidOperationException($"Role template for {role} already exists");
        }
        
        // Validate permission IDs
        var permissions = await _permissionRepository.GetByIdsAsync(permissionIds);
        // Any ID the repository did not return counts as invalid; for example, if [A, B, C] is
        // asked for and only A and C come back, this throws with the message "Invalid permission
        // IDs: B".
        var invalidIds = permissionIds.Except(permissions.Select(p => p.Id)).ToList();
        if (invalidIds.Any())
        {
            throw new InvalidOperationException($"Invalid permission IDs: {string.Join(", ", invalidIds)}");
        }
        
        // There is no separate creator field, so the creating contact is stored in ModifiedBy.
        var template = new RolePermissionTemplate
        {
            Role          = role,
            PermissionIds = permissionIds,
            Description   = description ?? $"Permissions for {role} role",
            IsActive      = true,
            CreatedOnUtc  = DateTime.UtcNow,
            ModifiedOnUtc = DateTime.UtcNow,
            ModifiedBy    = createdBy
        };
        
        return await _roleTemplateRepository.CreateAsync(template);
    }
    
    /// <summary>
    /// The supplied list replaces the template's permissions wholesale; it is not merged with the
    /// existing IDs.
    /// </summary>
    public async Task<RolePermissionTemplate> UpdateRoleTemplateAsync(
        PlatformRole role,
        List<DbObjectId> permissionIds,
        DbObjectId? modifiedBy = null)
    {
        var template = await _roleTemplateRepository.GetByRoleAsync(role);
        if (template == null)
        {
            throw new InvalidOperationException($"Role template for {role} not found");
        }
        
        // Special validation for GlobalAdmin role
        if (role == PlatformRole.GlobalAdmin)
        {
            // This runs before the general ID check, so a GlobalAdmin list that lacks a protected
            // permission fails here, even when it also contains unknown IDs.
            await ValidateGlobalAdminPermissions(permissionIds);
        }
        
        // Validate permission IDs
        var permissions = await _permissionRepository.GetByIdsAsync(permissionIds);
        var invalidIds  = permissionIds.Except(permissions.Select(p => p.Id)).ToList();
        if (invalidIds.Any())
        {
            throw new InvalidOperationException($"Invalid permission IDs: {string.Join(", ", invalidIds)}");
        }
        
        template.PermissionIds = permissionIds;
        template.ModifiedBy    = modifiedBy;
        template.ModifiedOnUtc = DateTime.UtcNow;
        
        return await _roleTemplateRepository.UpdateAsync(template);
    }
    
    public async Task<bool> DeleteRoleTemplateAsync(PlatformRole role, DbObjectId? deletedBy = null)
    {
        // The role is checked before any lookup, so GlobalAdmin throws even when no template
        // exists for it.
        if (role == PlatformRole.GlobalAdmin)
        {
            throw new InvalidOperationException("Cannot delete GlobalAdmin role template - it is system protected");
        }
        
        var template = await _roleTemplateRepository.GetByRoleAsync(role);
        // An unknown role returns false instead of throwing.
        if (template == null)
            return false;

        // Soft delete by marking as inactive
        template.IsActive      = false;
        template.ModifiedOnUtc = DateTime.UtcNow;
        template.ModifiedBy    = deletedBy;
        
        // The updated entity returned by the repository is not used; true is returned once the
        // update has been awaited.
        await _roleTemplateRepository.UpdateAsync(template);
        return true;
    }
    
    public async Task<RolePermissionTemplate> DuplicateRoleTemplateAsync(
        PlatformRole sourceRole,
        PlatformRole targetRole,
        string description = null,
        DbObjectId? createdBy = null)
    {
        var sourceTemplate = await _roleTemplateRepository.GetByRoleAsync(sourceRole);
        if (sourceTemplate == null)
        {
            throw new InvalidOperationException($"Role template for {sourceRole} not found");
        }
        
        var existingTarget = await _roleTemplateRepository.GetByRoleAsync(targetRole);
        if (existingTarget != null)
        {
            throw new InvalidOperationException($"Role template for {targetRole} already exists");
        }
        
        // The source's IDs are copied into a new list, so the two templates do not share one list
        // object.
        var newTemplate = new RolePermissionTemplate
        {
            Role          = targetRole,
            PermissionIds = new List<DbObjectId>(sourceTemplate.PermissionIds),
            Description   = description ?? $"Duplicated from {sourceRole}",
            IsActive      = true,
            CreatedOnUtc  = DateTime.UtcNow,
            ModifiedOnUtc = DateTime.UtcNow,
            ModifiedBy    = createdBy
        };
        
        return await _roleTemplateRepository.CreateAsync(newTemplate);
    }
    
    /// <summary>
    /// Loads all active permissions and keeps the assignment-protected ones whose Id is not in the
    /// proposed list. If any remain, it throws and names their codes. For example, if P1 and P2 are
    /// protected and the list holds only P1, the message names P2's code.
    /// </summary>
    private async Task ValidateGlobalAdminPermissions(List<DbObjectId> permissionIds)
    {
        // Ensure GlobalAdmin always has critical administrative permissions
        var criticalPermissions = (await _permissionRepository.GetByIdsAsync(permissionIds))
                                 .Where(p => p.IsAssignmentProtected).ToList();
        
        var allCriticalPermissions = (await _permissionRepository.GetAllActiveAsync())
                                    .Where(p => p.IsAssignmentProtected)
                                    .Where(p => !permissionIds.Contains(p.Id))
                                    .ToList();
        
        if (allCriticalPermissions.Any())
        {
            var missing = string.Join(", ", allCriticalPermissions.Select(p => p.Code));
            throw new InvalidOperationException($"GlobalAdmin role must retain critical permissions: {missing}");
        }
    }
}
