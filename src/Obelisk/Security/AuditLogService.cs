/*
 * Thin service over the audit log repository. Query methods return an empty list for blank filters
 * without touching storage, and writes go through CreateAuditLogAsync, which sets the id, time and
 * status before saving.
 */
using TorroZo.Common.Obelisk.Security;
using TorroZo.Data.Repositories.Obelisk.Security;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace TorroZo.Services.Obelisk.Security;

public class AuditLogService : IOEliteService
{
    /// <summary>
    /// Repository that every query and save is passed to; it is set once in the constructor.
    /// </summary>
    private AuditLogRepository bro;

    public AuditLogService(AuditLogRepository repository)
    {
        bro = repository;
    }

    public async Task<List<SecurityAuditLog>> GetAuditLogsByUserIdAsync(DbObjectId userId, int limit = 100)
    {
        if (userId.IsNullOrEmpty())
            return new List<SecurityAuditLog>();

        return await bro.GetAuditLogsByUserIdAsync(userId, limit);
    }

    public async Task<List<SecurityAuditLog>> GetAuditLogsByResourceAsync(string resource, string resourceId, int limit = 50)
    {
        if (string.IsNullOrWhiteSpace(resource) || string.IsNullOrWhiteSpace(resourceId))
            return new List<SecurityAuditLog>();

        return await bro.GetAuditLogsByResourceAsync(resource, resourceId, limit);
    }

    public async Task<List<SecurityAuditLog>> GetAuditLogsByDateRangeAsync(DateTime startDate, DateTime endDate, int page = 1, int limit = 50)
    {
        // Dates and paging are passed straight through, unlike the other queries, which reject
        // blank input.
        return await bro.GetAuditLogsByDateRangeAsync(startDate, endDate, page, limit);
    }

    public async Task<List<SecurityAuditLog>> GetSecurityEventsBySeverityAsync(string severity, int limit = 100)
    {
        if (string.IsNullOrWhiteSpace(severity))
            return new List<SecurityAuditLog>();

        return await bro.GetSecurityEventsBySeverityAsync(severity, limit);
    }

    public async Task<SecurityAuditLog> CreateAuditLogAsync(SecurityAuditLog auditLog)
    {
        if (auditLog == null)
            throw new ArgumentNullException(nameof(auditLog));

        // Ensure required fields
        auditLog.Id = DbObjectId.NewId();
        auditLog.Timestamp = DateTime.UtcNow;
        auditLog.Status = EntityStatus.Active;

        return await bro.SaveAsync(auditLog);
    }

    /// <summary>
    /// Copies action into both EventType and Command and username into both Username and
    /// EmailAddress, leaves UserAgent empty, and relies on CreateAuditLogAsync for the id, time and
    /// status.
    /// </summary>
    public async Task<SecurityAuditLog> LogActivityAsync(DbObjectId userId, string username, string action, string resource, string resourceId, string description, string ipAddress)
    {
        var auditLog = new SecurityAuditLog
        {
            EventType = action,
            Command = action,
            Username = username,
            EmailAddress = username,
            ClientIp = ipAddress,
            Details = description,
            UserId = userId,
            Resource = resource,
            ResourceId = resourceId,
            UserAgent = string.Empty
        };

        return await CreateAuditLogAsync(auditLog);
    }
}
