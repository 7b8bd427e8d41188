/*
 * Records permission changes made to a contact as audit log entries, and reads those entries back.
 * Each of the five logging methods first turns the affected permission ids into their codes
 * through the permission repository, then builds one PermissionAuditLog tagged with its action and
 * the caller's optional context (who acted, why, from which address and agent, for which
 * merchant), stores it through the audit repository and returns the created record. The three
 * query methods hand their filters and paging values straight to the audit repository.
 */
using TorroZo.Common.Security;
using TorroZo.Data.Repositories.Security;
using TorroZo.Restme.MongoDb.DataTypes;

namespace TorroZo.Services.Security;

/// <summary>
/// Service for managing permission audit logs and change history.
/// </summary>
public class PermissionAuditService : IOEliteService
{
    /// <summary>
    /// Store for audit entries; every log method writes one entry through it, and every query reads
    /// through it.
    /// </summary>
    private readonly PermissionAuditLogRepository  _auditLogRepository;
    /// <summary>
    /// Used only to look up permission records so each entry can carry readable codes next to the
    /// raw ids.
    /// </summary>
    private readonly PermissionRepository          _permissionRepository;

    public PermissionAuditService(
        PermissionAuditLogRepository auditLogRepository,
        PermissionRepository permissionRepository)
    {
        _auditLogRepository = auditLogRepository;
        _permissionRepository = permissionRepository;
    }

    /// <summary>
    /// Logs a permission grant action.
    /// </summary>
    public async Task<PermissionAuditLog> LogPermissionGrantedAsync(
        DbObjectId contactId,
        string contactEmail,
        List<DbObjectId> grantedPermissionIds,
        DbObjectId? performedBy = null,
        string? performedByEmail = null,
        string? reason = null,
        string? ipAddress = null,
        string? userAgent = null,
        DbObjectId? merchantId = null)
    {
        // The lookup is awaited before the entry is built, so if it throws, the exception
        // propagates and nothing is written. PermissionCodes holds one code per record the
        // repository returns, so nothing here ties its order or count to the id list.
        var permissionCodes = (await _permissionRepository.GetByIdsAsync(grantedPermissionIds))
            .Select(p => p.Code)
            .ToList();

        // A grant fills only GrantedPermissionIds and leaves RevokedPermissionIds unset. Optional
        // context arguments the caller omits stay null on the entry.
        var auditLog = new PermissionAuditLog
        {
            ContactId = contactId,
            ContactEmail = contactEmail,
            Action = PermissionAuditAction.PermissionGranted,
            GrantedPermissionIds = grantedPermissionIds,
            PermissionCodes = permissionCodes,
            PerformedBy = performedBy,
            PerformedByEmail = performedByEmail,
            Reason = reason,
            IpAddress = ipAddress,
            UserAgent = userAgent,
            MerchantId = merchantId
        };

        // The entry returned is whatever CreateAsync gives back, not the local object.
        return await _auditLogRepository.CreateAsync(auditLog);
    }

    /// <summary>
    /// Logs a permission revoke action.
    /// </summary>
    public async Task<PermissionAuditLog> LogPermissionRevokedAsync(
        DbObjectId contactId,
        string contactEmail,
        List<DbObjectId> revokedPermissionIds,
        DbObjectId? performedBy = null,
        string? performedByEmail = null,
        string? reason = null,
        string? ipAddress = null,
        string? userAgent = null,
        DbObjectId? merchantId = null)
    {
        // Codes are resolved the same way as for a grant, but from the revoked ids.
        var permissionCodes = (await _permissionRepository.GetByIdsAsync(revokedPermissionIds))
            .Select(p => p.Code)
            .ToList();

        // A revoke fills only RevokedPermissionIds, so readers tell grants from revokes by Action
        // and by which id list is set.
        var auditLog = new PermissionAuditLog
        {
            ContactId = contactId,
            ContactEmail = contactEmail,
            Action = PermissionAuditAction.PermissionRevoked,
            RevokedPermissionIds = revokedPermissionIds,
            PermissionCodes = permissionCodes,
            PerformedBy = performedBy,
            PerformedByEmail = performedByEmail,
            Reason = reason,
            IpAddress = ipAddress,
            UserAgent = userAgent,
            MerchantId = merchantId
        };

        return await _auditLogRepository.CreateAsync(auditLog);
    }

    /// <summary>
    /// Logs a permission reset action.
    /// </summary>
    public async Task<PermissionAuditLog> LogPermissionsResetAsync(
        DbObjectId contactId,
        string contactEmail,
        List<DbObjectId> newPermissionIds,
        DbObjectId? performedBy = null,
        string? performedByEmail = null,
        string? reason = null,
        string? ipAddress = null,
        string? userAgent = null,
        DbObjectId? merchantId = null)
    {
        // The lookup covers the permission set the contact ends up with, not the ones it had
        // before.
        var permissionCodes = (await _permissionRepository.GetByIdsAsync(newPermissionIds))
            .Select(p => p.Code)
            .ToList();

        // A reset reuses GrantedPermissionIds for the complete new set and records no revoked
        // list. The ids that were removed cannot be recovered from this entry alone.
        var auditLog = new PermissionAuditLog
        {
            ContactId = contactId,
            ContactEmail = contactEmail,
            Action = PermissionAuditAction.PermissionsReset,
            GrantedPermissionIds = newPermissionIds,
            PermissionCodes = permissionCodes,
            PerformedBy = performedBy,
            PerformedByEmail = performedByEmail,
            Reason = reason,
            IpAddress = ipAddress,
            UserAgent = userAgent,
            MerchantId = merchantId
        };

        return await _auditLogRepository.CreateAsync(auditLog);
    }

    /// <summary>
    /// Logs a role change along with permission updates.
    /// </summary>
    public async Task<PermissionAuditLog> LogRoleChangedAsync(
        DbObjectId contactId,
        string contactEmail,
        string previousRole,
        string newRole,
        List<DbObjectId> newPermissionIds,
        DbObjectId? performedBy = null,
        string? performedByEmail = null,
        string? reason = null,
        string? ipAddress = null,
        string? userAgent = null,
        DbObjectId? merchantId = null)
    {
        // As with a reset, codes describe the permissions that go with the new role.
        var permissionCodes = (await _permissionRepository.GetByIdsAsync(newPermissionIds))
            .Select(p => p.Code)
            .ToList();

        // Both role names are stored as given, with no check that they differ. The new permission
        // set again goes into GrantedPermissionIds.
        var auditLog = new PermissionAuditLog
        {
            ContactId = contactId,
            ContactEmail = contactEmail,
            Action = PermissionAuditAction.RoleChanged,
            PreviousRole = previousRole,
            NewRole = newRole,
            GrantedPermissionIds = newPermissionIds,
            PermissionCodes = permissionCodes,
            PerformedBy = performedBy,
            PerformedByEmail = performedByEmail,
            Reason = reason,
            IpAddress = ipAddress,
            UserAgent = userAgent,
            MerchantId = merchantId
        };

        return await _auditLogRepository.CreateAsync(auditLog);
    }

    /// <summary>
    /// Logs bulk permission updates (both grant and revoke).
    /// </summary>
    public async Task<PermissionAuditLog> LogBulkPermissionUpdateAsync(
        DbObjectId contactId,
        string contactEmail,
        List<DbObjectId> grantedPermissionIds,
        List<DbObjectId> revokedPermissionIds,
        DbObjectId? performedBy = null,
        string? performedByEmail = null,
        string? reason = null,
        string? ipAddress = null,
        string? userAgent = null,
        DbObjectId? merchantId = null)
    {
        // Granted and revoked ids are merged and de-duplicated so one lookup serves both lists.
        // For example, granted [A, B] and revoked [B, C] give a lookup of [A, B, C]. Distinct
        // relies on the default equality of DbObjectId.
        var allPermissionIds = grantedPermissionIds.Concat(revokedPermissionIds).Distinct().ToList();
        // The resulting codes mix both directions. To tell a granted code from a revoked one, a
        // reader must compare against the two id lists.
        var permissionCodes = (await _permissionRepository.GetByIdsAsync(allPermissionIds))
            .Select(p => p.Code)
            .ToList();

        // This is the only action that sets both id lists on the same entry.
        var auditLog = new PermissionAuditLog
        {
            ContactId = contactId,
            ContactEmail = contactEmail,
            Action = PermissionAuditAction.BulkPermissionUpdate,
            GrantedPermissionIds = grantedPermissionIds,
            RevokedPermissionIds = revokedPermissionIds,
            PermissionCodes = permissionCodes,
            PerformedBy = performedBy,
            PerformedByEmail = performedByEmail,
            Reason = reason,
            IpAddress = ipAddress,
            UserAgent = userAgent,
            MerchantId = merchantId
        };

        return await _auditLogRepository.CreateAsync(auditLog);
    }

    /// <summary>
    /// Gets audit history for a contact.
    /// </summary>
    public async Task<List<PermissionAuditLog>> GetAuditHistoryAsync(
        DbObjectId contactId,
        int limit = 50,
        int skip = 0)
    {
        // Pages through a contact's entries; the default page is 50, smaller than the merchant and
        // date-range defaults of 100.
        return await _auditLogRepository.GetByContactIdAsync(contactId, limit, skip);
    }

    /// <summary>
    /// Gets audit history for a merchant.
    /// </summary>
    public async Task<List<PermissionAuditLog>> GetMerchantAuditHistoryAsync(
        DbObjectId merchantId,
        int limit = 100,
        int skip = 0)
    {
        // Same paging as for a contact, but filtered by merchant.
        return await _auditLogRepository.GetByMerchantIdAsync(merchantId, limit, skip);
    }

    /// <summary>
    /// Gets recent permission changes within a date range.
    /// </summary>
    public async Task<List<PermissionAuditLog>> GetRecentChangesAsync(
        DateTime fromDate,
        DateTime toDate,
        DbObjectId? contactId = null,
        DbObjectId? merchantId = null,
        int limit = 100,
        int skip = 0)
    {
        // The contact and merchant filters are optional and pass through as null when omitted. Any
        // handling of null filters and of the date bounds is left to the repository.
        return await _auditLogRepository.GetByDateRangeAsync(
            fromDate, toDate, contactId, merchantId, limit, skip);
    }
}
