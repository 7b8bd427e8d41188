using MongoDB.Driver;
using TorroZo.Common.Security;

namespace TorroZo.Data.Repositories.Core.Accounts;

/// <summary>
/// Contacts' sign-in credentials (one record per contact)
/// </summary>
public class AuthCredentialsRepository
{
    private const int MaxFailedAccessAttempts = 5;
    private static readonly TimeSpan LockoutDuration = TimeSpan.FromMinutes(30);

    private readonly DbCentre _dbCentre;

    public AuthCredentialsRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public async Task<AuthCredentials?> GetByContactIdAsync(DbObjectId contactId) =>
        await _dbCentre.GetQuery<AuthCredentials>().Where(a => a.ContactId == contactId).FirstOrDefaultAsync();

    /// <summary>The credentials holding the (hashed) e-mail verification token</summary>
    public async Task<AuthCredentials?> GetByEmailVerificationTokenAsync(string hashedToken) =>
        await _dbCentre.GetQuery<AuthCredentials>().Where(a => a.EmailVerificationToken == hashedToken).FirstOrDefaultAsync();

    public async Task<AuthCredentials?> GetByRefreshTokenAsync(string refreshToken) =>
        await _dbCentre.GetQuery<AuthCredentials>().Where(a => a.RefreshToken == refreshToken).FirstOrDefaultAsync();

    public async Task<AuthCredentials> CreateAsync(AuthCredentials credentials)
    {
        if (credentials.CreatedOnUtc == default)
            credentials.CreatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<AuthCredentials>().InsertOneAsync(credentials);
    }

    /// <summary>Writes the whole record over the stored one</summary>
    public async Task UpdateAsync(AuthCredentials credentials)
    {
        credentials.UpdatedOnUtc = DateTime.UtcNow;
        await _dbCentre.GetQuery<AuthCredentials>().ReplaceAsync(credentials);
    }

    /// <summary>
    /// Counts a failed sign-in in the store (an atomic increment, so concurrent failures all count; currentCount is
    /// the count the caller read) and locks the account for 30 minutes once the count reaches 5
    /// </summary>
    public async Task RecordFailedLoginAttemptAsync(DbObjectId id, int currentCount)
    {
        var collection = _dbCentre.GetCollection<AuthCredentials>();
        var filter = Builders<AuthCredentials>.Filter.Eq(a => a.Id, id);
        var now = DateTime.UtcNow;
        await collection.UpdateOneAsync(filter, Builders<AuthCredentials>.Update.Inc(a => a.AccessFailedCount, 1).Set(a => a.UpdatedOnUtc, now));
        await collection.UpdateOneAsync(filter & Builders<AuthCredentials>.Filter.Gte(a => a.AccessFailedCount, MaxFailedAccessAttempts),
            Builders<AuthCredentials>.Update.Set(a => a.LockoutEndUtc, now.Add(LockoutDuration)));
    }

    /// <summary>Clears the failure count and counts the sign-in</summary>
    public async Task RecordSuccessfulLoginAsync(DbObjectId id)
    {
        var now = DateTime.UtcNow;
        await _dbCentre.GetCollection<AuthCredentials>().UpdateOneAsync(Builders<AuthCredentials>.Filter.Eq(a => a.Id, id),
            Builders<AuthCredentials>.Update.Set(a => a.AccessFailedCount, 0).Set(a => a.LastLoginUtc, now)
                .Inc(a => a.LoginCount, 1).Set(a => a.UpdatedOnUtc, now));
    }

    /// <summary>Ends a lockout and clears the failure count; false when no record changed</summary>
    public async Task<bool> UnlockAccountAsync(DbObjectId id)
    {
        var result = await _dbCentre.GetCollection<AuthCredentials>().UpdateOneAsync(Builders<AuthCredentials>.Filter.Eq(a => a.Id, id),
            Builders<AuthCredentials>.Update.Set(a => a.LockoutEndUtc, null).Set(a => a.AccessFailedCount, 0).Set(a => a.UpdatedOnUtc, DateTime.UtcNow));
        return result.ModifiedCount > 0;
    }
}
