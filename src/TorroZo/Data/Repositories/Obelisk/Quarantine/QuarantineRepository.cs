/*
 * Reads and changes quarantined messages and looks up which user owns a mailbox. Look-up, release
 * and delete take string ids and parse them with TryParse first, so a malformed id gives null,
 * false or no action without querying. Release only clears IsActive and stamps UpdatedOnUtc.
 * Because the per-user listing shows only active items whose ExpiresAt is in the future, a
 * released or expired item drops out of that list while GetByIdAsync still finds it. Delete
 * removes the record itself.
 */
using TorroZo.Common.Obelisk.Email;
using TorroZo.Common.Obelisk.Quarantine;

namespace TorroZo.Data.Repositories.Obelisk.Quarantine;

/// <summary>
/// Quarantined messages: a user's unexpired active items, look-up, release, delete, create
/// </summary>
public class QuarantineRepository
{
    private readonly DbCentre _dbCentre;

    public QuarantineRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The user's active, unexpired quarantined messages, newest first</summary>
    public Task<List<QuarantineMessage>> GetByUserIdAsync(string userId, CancellationToken cancellationToken = default)
    {
        DbObjectId? id = new DbObjectId(userId);
        // The clock is read once so every row is compared with the same instant; an item expiring
        // exactly now is left out because the test is strictly greater.
        var now = DateTime.UtcNow;
        return _dbCentre.GetQuery<QuarantineMessage>()
            .Where(q => q.UserId == id && q.IsActive && q.ExpiresAt > now)
            .OrderByDescending(q => q.QuarantinedAt)
            .ToListAsync();
    }

    public Task<QuarantineMessage?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        if (!DbObjectId.TryParse(id, out var key))
            return Task.FromResult<QuarantineMessage?>(null);
        // FirstOrDefaultAsync yields null when no row has the id.
        return _dbCentre.GetQuery<QuarantineMessage>().Where(q => q.Id == key).FirstOrDefaultAsync()!;
    }

    /// <summary>Marks an active item released (inactive); false when no active item has the id</summary>
    public async Task<bool> ReleaseAsync(string id, CancellationToken cancellationToken = default)
    {
        // An unparseable id cannot match a row, so it reports false, as a missing or already
        // released item does.
        if (!DbObjectId.TryParse(id, out var key))
            return false;
        // IsActive is part of the filter, so a second release of the same item updates nothing and
        // returns false.
        var updated = await _dbCentre.GetQuery<QuarantineMessage>()
            .Where(q => q.Id == key && q.IsActive)
            .Set(q => q.IsActive, false)
            .Set(q => q.UpdatedOnUtc, (DateTime?)DateTime.UtcNow)
            .UpdateAsync();
        return updated > 0;
    }

    public async Task DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        // A malformed id is ignored, and nothing reports whether a row was removed.
        if (DbObjectId.TryParse(id, out var key))
            await _dbCentre.GetQuery<QuarantineMessage>().Where(q => q.Id == key).DeleteOneAsync();
    }

    public async Task CreateAsync(QuarantineMessage message, CancellationToken cancellationToken = default)
    {
        // Only an unset timestamp is filled, so a creation time set by the caller is kept.
        if (message.CreatedOnUtc == default)
            message.CreatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<QuarantineMessage>().InsertOneAsync(message);
    }

    /// <summary>Owner (Mailbox.UserId) of a mailbox; null when the mailbox is unknown</summary>
    public async Task<DbObjectId?> GetMailboxUserIdAsync(DbObjectId? mailboxId, CancellationToken cancellationToken = default)
    {
        // A null mailbox id returns null without a query.
        if (mailboxId == null)
            return null;
        var id = mailboxId.Value;
        var mailbox = await _dbCentre.GetQuery<Mailbox>().Where(m => m.Id == id).FirstOrDefaultAsync();
        // Null when no mailbox has the id.
        return mailbox?.UserId;
    }
}
