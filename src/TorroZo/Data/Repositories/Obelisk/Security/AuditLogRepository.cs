using TorroZo.Common.Obelisk.Security;
using TorroZo.Restme.MongoDb;

namespace TorroZo.Data.Repositories.Obelisk.Security;

/// <summary>
/// The mail server's security audit trail; every read is newest first (the later id first within one millisecond), limit &lt;= 0 meaning no limit
/// </summary>
public class AuditLogRepository
{
    private readonly DbCentre _dbCentre;

    public AuditLogRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public Task<List<SecurityAuditLog>> GetAuditLogsByUserIdAsync(DbObjectId userId, int limit) =>
        Page(_dbCentre.GetQuery<SecurityAuditLog>().Where(l => l.UserId == userId), limit, 0);

    public Task<List<SecurityAuditLog>> GetAuditLogsByResourceAsync(string resource, string resourceId, int limit) =>
        Page(_dbCentre.GetQuery<SecurityAuditLog>().Where(l => l.Resource == resource && l.ResourceId == resourceId), limit, 0);

    /// <summary>The entries from start to end (both included); page counts from 1</summary>
    public Task<List<SecurityAuditLog>> GetAuditLogsByDateRangeAsync(DateTime start, DateTime end, int page, int limit) =>
        Page(_dbCentre.GetQuery<SecurityAuditLog>().Where(l => l.Timestamp >= start && l.Timestamp <= end), limit,
            limit > 0 ? Math.Max(0, page - 1) * limit : 0);

    public Task<List<SecurityAuditLog>> GetSecurityEventsBySeverityAsync(string severity, int limit) =>
        Page(_dbCentre.GetQuery<SecurityAuditLog>().Where(l => l.Severity == severity), limit, 0);

    /// <summary>Inserts the entry, or replaces the stored one with its id</summary>
    public async Task<SecurityAuditLog> SaveAsync(SecurityAuditLog auditLog)
    {
        if (auditLog.CreatedOnUtc == default)
            auditLog.CreatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<SecurityAuditLog>().ReplaceAsync(auditLog);
        return auditLog;
    }

    private static Task<List<SecurityAuditLog>> Page(MongoQuery<SecurityAuditLog> query, int limit, int skip)
    {
        query.OrderByDescending(l => l.Timestamp).OrderByDescending(l => l.Id).Skip(skip);
        if (limit > 0)
            query.Take(limit);
        return query.ToListAsync();
    }
}
