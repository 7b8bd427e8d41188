using TorroZo.Common.Obelisk.Email;

namespace TorroZo.Data.Repositories.Obelisk.Email;

/// <summary>
/// Mailboxes by id and by owner
/// </summary>
public class MailboxRepository
{
    private readonly DbCentre _dbCentre;

    public MailboxRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public Task<Mailbox?> GetByIdAsync(string id, CancellationToken cancellationToken = default)
    {
        var mailboxId = new DbObjectId(id);
        return _dbCentre.GetQuery<Mailbox>().Where(m => m.Id == mailboxId).FirstOrDefaultAsync()!;
    }

    public Task<Mailbox?> GetByUserIdAsync(string userId, CancellationToken cancellationToken = default)
    {
        DbObjectId? owner = new DbObjectId(userId);
        return _dbCentre.GetQuery<Mailbox>().Where(m => m.UserId == owner).FirstOrDefaultAsync()!;
    }

    public Task<Mailbox?> GetByEmailAsync(string emailAddress, CancellationToken cancellationToken = default) =>
        _dbCentre.GetQuery<Mailbox>().Where(m => m.EmailAddress == emailAddress).FirstOrDefaultAsync()!;

    /// <summary>Inserts the mailbox and returns its new id</summary>
    public async Task<string> CreateAsync(Mailbox mailbox, CancellationToken cancellationToken = default)
    {
        if (mailbox.CreatedOnUtc == default)
            mailbox.CreatedOnUtc = DateTime.UtcNow;
        return (await _dbCentre.GetQuery<Mailbox>().InsertOneAsync(mailbox)).Id.ToString();
    }

    public async Task<bool> UpdateAsync(Mailbox mailbox, CancellationToken cancellationToken = default)
    {
        mailbox.UpdatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<Mailbox>().Where(m => m.Id == mailbox.Id).UpdateOneAsync(mailbox);
    }

    public async Task<bool> DeleteAsync(string id, CancellationToken cancellationToken = default)
    {
        var mailboxId = new DbObjectId(id);
        return await _dbCentre.GetQuery<Mailbox>().Where(m => m.Id == mailboxId).DeleteOneAsync();
    }
}
