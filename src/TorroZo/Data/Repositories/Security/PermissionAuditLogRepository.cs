/*
 * Writes and pages the permission audit log. Each reader builds a filtered query and passes it to
 * Page, which sorts, skips and optionally takes. Ties on CreatedOnUtc are broken by Id, so entries
 * with the same timestamp keep one order across calls. Paging with skip then neither repeats nor
 * drops such rows.
 */
using TorroZo.Common.Security;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Security;

/// <summary>
/// The log of changes to contacts' permissions and roles; every read is newest first, limit &lt;= 0 meaning no limit
/// </summary>
public class PermissionAuditLogRepository
{
    private readonly DbCentre _dbCentre;

    public PermissionAuditLogRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public async Task<PermissionAuditLog> CreateAsync(PermissionAuditLog log)
    {
        // Only an unset timestamp is filled, so an entry can carry the time of the change it
        // records.
        if (log.CreatedOnUtc == default)
            log.CreatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<PermissionAuditLog>().InsertOneAsync(log);
    }

    public Task<List<PermissionAuditLog>> GetByContactIdAsync(DbObjectId contactId, int limit, int skip) =>
        Page(_dbCentre.GetQuery<PermissionAuditLog>().Where(l => l.ContactId == contactId), limit, skip);

    public Task<List<PermissionAuditLog>> GetByMerchantIdAsync(DbObjectId merchantId, int limit, int skip) =>
        Page(_dbCentre.GetQuery<PermissionAuditLog>().Where(l => l.MerchantId == merchantId), limit, skip);

    /// <summary>The changes made from 'from' to 'to' (both included), of the contact and/or merchant when given</summary>
    public Task<List<PermissionAuditLog>> GetByDateRangeAsync(DateTime from, DateTime to, DbObjectId? contactId, DbObjectId? merchantId, int limit, int skip)
    {
        var query = _dbCentre.GetQuery<PermissionAuditLog>().Where(l => l.CreatedOnUtc >= from && l.CreatedOnUtc <= to);
        // Each id given adds its filter; with both null, the whole date range is returned.
        if (contactId != null)
            query.Where(l => l.ContactId == contactId.Value);
        if (merchantId != null)
            query.Where(l => l.MerchantId == merchantId);
        return Page(query, limit, skip);
    }

    private static Task<List<PermissionAuditLog>> Page(MongoQuery<PermissionAuditLog> query, int limit, int skip)
    {
        // A negative skip is raised to 0. Example: limit 20 and skip 40 return the 41st to 60th
        // newest entries; limit 0 returns everything after the skip.
        query.OrderByDescending(l => l.CreatedOnUtc).OrderByDescending(l => l.Id).Skip(Math.Max(0, skip));
        if (limit > 0)
            query.Take(limit);
        return query.ToListAsync();
    }
}
