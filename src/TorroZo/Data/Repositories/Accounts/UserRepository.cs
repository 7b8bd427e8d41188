using TorroZo.Common.Accounts;

namespace TorroZo.Data.Repositories.Accounts;

/// <summary>
/// Legacy users
/// </summary>
public class UserRepository
{
    private readonly DbCentre _dbCentre;

    public UserRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>
    /// The first user matching every filter given: legacy id, e-mail and user name (case-insensitive), owner account, sales
    /// channel (0 or null leaves a filter out)
    /// </summary>
    public async Task<User> GetUserAsync(long userId = 0, string? email = null, long ownerAccountId = 0, long salesChannelId = 0, string? username = null)
    {
        var dbQuery = _dbCentre.GetQuery<User>();
        if (userId > 0)
            dbQuery.Where(u => u.LegacyId == userId);
        if (email.IsNotNullOrEmpty())
        {
            var lower = email!.Trim().ToLower();
            dbQuery.Where(u => u.Email.ToLower() == lower);
        }
        if (username.IsNotNullOrEmpty())
        {
            var lowerName = username!.Trim().ToLower();
            dbQuery.Where(u => u.Username.ToLower() == lowerName);
        }
        if (ownerAccountId > 0)
            dbQuery.Where(u => u.OwnerAccountId == ownerAccountId);
        if (salesChannelId > 0)
            dbQuery.Where(u => u.SalesChannelId == salesChannelId);
        return await dbQuery.FirstOrDefaultAsync();
    }
}
