using TorroZo.Common.Communications;

namespace TorroZo.Data.Repositories.Communications;

/// <summary>
/// Merchants' e-mail accounts. Deleting keeps the record with IsDeleted set; deleted accounts are not read, listed or
/// counted as existing
/// </summary>
public class EmailAccountRepository
{
    private readonly DbCentre _dbCentre;

    public EmailAccountRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The user's accounts with the merchant, by e-mail; inactive ones only when asked</summary>
    public async Task<EmailAccountCollection> GetByUserIdAsync(DbObjectId userId, DbObjectId merchantId, bool includeInactive)
    {
        var query = _dbCentre.GetQuery<EmailAccount>()
            .Where(a => a.OwnerMerchantId == merchantId && a.UserId == userId && !a.IsDeleted);
        if (!includeInactive)
            query.Where(a => a.IsActive);
        var accounts = new EmailAccountCollection();
        accounts.AddRange(await query.OrderBy(a => a.Email).ToListAsync());
        return accounts;
    }

    /// <summary>The merchant's accounts, by e-mail; inactive ones only when asked</summary>
    public async Task<EmailAccountCollection> GetByMerchantIdAsync(DbObjectId merchantId, bool includeInactive)
    {
        var query = _dbCentre.GetQuery<EmailAccount>().Where(a => a.OwnerMerchantId == merchantId && !a.IsDeleted);
        if (!includeInactive)
            query.Where(a => a.IsActive);
        var accounts = new EmailAccountCollection();
        accounts.AddRange(await query.OrderBy(a => a.Email).ToListAsync());
        return accounts;
    }

    public Task<EmailAccount?> GetByIdAsync(DbObjectId id, DbObjectId merchantId) =>
        _dbCentre.GetQuery<EmailAccount>().Where(a => a.Id == id && a.OwnerMerchantId == merchantId && !a.IsDeleted)
            .FirstOrDefaultAsync();

    /// <summary>Whether the merchant has an account with the address, in any case (addresses are stored lower-cased)</summary>
    public Task<bool> EmailExistsAsync(string email, DbObjectId merchantId)
    {
        var address = email.ToLowerInvariant();
        return _dbCentre.GetQuery<EmailAccount>().Where(a => a.Email == address && a.OwnerMerchantId == merchantId && !a.IsDeleted)
            .AnyAsync();
    }

    public async Task<EmailAccount> CreateAsync(EmailAccount account)
    {
        if (account.CreatedOnUtc == default)
            account.CreatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<EmailAccount>().InsertOneAsync(account);
    }

    /// <summary>Writes the whole account over the stored one of its merchant and gives it back</summary>
    public async Task<EmailAccount> UpdateAsync(EmailAccount account)
    {
        account.UpdatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<EmailAccount>().Where(a => a.Id == account.Id && a.OwnerMerchantId == account.OwnerMerchantId)
            .UpdateOneAsync(account);
        return account;
    }

    /// <summary>Marks the merchant's account deleted and inactive; false when there is none</summary>
    public async Task<bool> DeleteAsync(DbObjectId id, DbObjectId merchantId) =>
        await _dbCentre.GetQuery<EmailAccount>().Where(a => a.Id == id && a.OwnerMerchantId == merchantId && !a.IsDeleted)
            .Set(a => a.IsDeleted, true).Set(a => a.IsActive, false).Set(a => a.UpdatedOnUtc, DateTime.UtcNow).UpdateAsync() > 0;

    /// <summary>Sets the MB in use</summary>
    public Task UpdateQuotaUsedAsync(DbObjectId id, long quotaUsed) =>
        _dbCentre.GetQuery<EmailAccount>().Where(a => a.Id == id)
            .Set(a => a.QuotaUsed, quotaUsed).Set(a => a.UpdatedOnUtc, DateTime.UtcNow).UpdateAsync();

    public Task UpdateLastSyncAsync(DbObjectId id, DateTime syncTime) =>
        _dbCentre.GetQuery<EmailAccount>().Where(a => a.Id == id).Set(a => a.LastSyncUtc, syncTime).UpdateAsync();
}
