using TorroZo.Common.Security;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Security;

/// <summary>
/// Which staff contact may act as which merchant, at what level and when. One record per staff and merchant: a new
/// grant rewrites it, a revoke marks it inactive. A permission is in force when active and now lies in its window
/// (an open end when ValidFromUtc / ValidUntilUtc is null).
/// </summary>
public class StaffImpersonationPermissionRepository
{
    private readonly DbCentre _dbCentre;

    public StaffImpersonationPermissionRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The staff contact's permission for the merchant in force now; null when there is none</summary>
    public Task<StaffImpersonationPermission?> GetPermissionAsync(DbObjectId staffContactId, DbObjectId targetMerchantId) =>
        InForce(_dbCentre.GetQuery<StaffImpersonationPermission>()
            .Where(p => p.StaffContactId == staffContactId && p.TargetMerchantId == targetMerchantId)).FirstOrDefaultAsync();

    /// <summary>Grants (or grants anew, replacing level, window and reason) the staff contact's access to the merchant</summary>
    public async Task<StaffImpersonationPermission> GrantPermissionAsync(
        DbObjectId staffContactId,
        DbObjectId targetMerchantId,
        StaffImpersonationAccessLevel accessLevel,
        DbObjectId? grantedByContactId,
        string? reason,
        DateTime? validFromUtc,
        DateTime? validUntilUtc,
        DbObjectId? allowedTargetContactId)
    {
        var permission = await _dbCentre.GetQuery<StaffImpersonationPermission>()
            .Where(p => p.StaffContactId == staffContactId && p.TargetMerchantId == targetMerchantId).FirstOrDefaultAsync()
            ?? new StaffImpersonationPermission { StaffContactId = staffContactId, TargetMerchantId = targetMerchantId, CreatedOnUtc = DateTime.UtcNow };
        permission.AccessLevel = accessLevel;
        permission.GrantedByContactId = grantedByContactId;
        permission.Reason = reason;
        permission.ValidFromUtc = validFromUtc;
        permission.ValidUntilUtc = validUntilUtc;
        permission.AllowedTargetContactId = allowedTargetContactId;
        permission.IsActive = true;
        if (permission.Id.IsEmpty)
            return await _dbCentre.GetQuery<StaffImpersonationPermission>().InsertOneAsync(permission);
        permission.UpdatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<StaffImpersonationPermission>().ReplaceAsync(permission);
        return permission;
    }

    /// <summary>Marks the staff contact's permission for the merchant inactive; false when none was active</summary>
    public async Task<bool> RevokePermissionAsync(DbObjectId staffContactId, DbObjectId targetMerchantId) =>
        await _dbCentre.GetQuery<StaffImpersonationPermission>()
            .Where(p => p.StaffContactId == staffContactId && p.TargetMerchantId == targetMerchantId && p.IsActive)
            .Set(p => p.IsActive, false).Set(p => p.UpdatedOnUtc, DateTime.UtcNow).UpdateAsync() > 0;

    /// <summary>The staff contact's permissions in force now</summary>
    public Task<List<StaffImpersonationPermission>> GetActivePermissionsForStaffAsync(DbObjectId staffContactId) =>
        InForce(_dbCentre.GetQuery<StaffImpersonationPermission>().Where(p => p.StaffContactId == staffContactId)).ToListAsync();

    /// <summary>The permissions in force now to act as the merchant</summary>
    public Task<List<StaffImpersonationPermission>> GetActivePermissionsForMerchantAsync(DbObjectId targetMerchantId) =>
        InForce(_dbCentre.GetQuery<StaffImpersonationPermission>().Where(p => p.TargetMerchantId == targetMerchantId)).ToListAsync();

    public Task<StaffImpersonationPermission> GetByIdAsync(DbObjectId id) =>
        _dbCentre.GetQuery<StaffImpersonationPermission>().Where(p => p.Id == id).FirstOrDefaultAsync();

    /// <summary>The permissions matching each filter given, whatever their window, newest first</summary>
    public Task<List<StaffImpersonationPermission>> GetAllWithFilteringAsync(
        DbObjectId? staffContactId, DbObjectId? targetMerchantId, StaffImpersonationAccessLevel? accessLevel, bool? isActive)
    {
        var query = _dbCentre.GetQuery<StaffImpersonationPermission>();
        if (staffContactId != null)
            query.Where(p => p.StaffContactId == staffContactId.Value);
        if (targetMerchantId != null)
            query.Where(p => p.TargetMerchantId == targetMerchantId.Value);
        if (accessLevel != null)
            query.Where(p => p.AccessLevel == accessLevel.Value);
        if (isActive != null)
            query.Where(p => p.IsActive == isActive.Value);
        return query.OrderByDescending(p => p.CreatedOnUtc).ToListAsync();
    }

    /// <summary>Changes the fields given (null leaves a field as it is); null when the permission is missing</summary>
    public async Task<StaffImpersonationPermission> UpdatePermissionAsync(
        DbObjectId id,
        StaffImpersonationAccessLevel? accessLevel,
        string? reason,
        DateTime? validFromUtc,
        DateTime? validUntilUtc,
        DbObjectId? allowedTargetContactId,
        bool? isActive)
    {
        var permission = await GetByIdAsync(id);
        if (permission == null)
            return null;
        permission.AccessLevel = accessLevel ?? permission.AccessLevel;
        permission.Reason = reason ?? permission.Reason;
        permission.ValidFromUtc = validFromUtc ?? permission.ValidFromUtc;
        permission.ValidUntilUtc = validUntilUtc ?? permission.ValidUntilUtc;
        permission.AllowedTargetContactId = allowedTargetContactId ?? permission.AllowedTargetContactId;
        permission.IsActive = isActive ?? permission.IsActive;
        permission.UpdatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<StaffImpersonationPermission>().ReplaceAsync(permission);
        return permission;
    }

    private static MongoQuery<StaffImpersonationPermission> InForce(MongoQuery<StaffImpersonationPermission> query)
    {
        var now = DateTime.UtcNow;
        return query.Where(p => p.IsActive)
            .Where(p => p.ValidFromUtc == null || p.ValidFromUtc <= now)
            .Where(p => p.ValidUntilUtc == null || p.ValidUntilUtc >= now);
    }
}
