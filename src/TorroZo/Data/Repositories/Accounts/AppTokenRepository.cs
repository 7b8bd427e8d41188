using TorroZo.Common.Accounts;

namespace TorroZo.Data.Repositories.Accounts;

/// <summary>
/// Tokens issued to legacy app clients
/// </summary>
public class AppTokenRepository
{
    private readonly DbCentre _dbCentre;

    public AppTokenRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    public async Task<AppToken> CreateAppTokenAsync(AppToken appToken)
    {
        if (appToken.CreatedOnUtc == default)
            appToken.CreatedOnUtc = DateTime.UtcNow;
        return await _dbCentre.GetQuery<AppToken>().InsertOneAsync(appToken);
    }

    /// <summary>The tokens of the client with the given legacy id, oldest first</summary>
    public async Task<AppTokenCollection> GetAppTokensByClientAsync(long clientId)
    {
        var tokens = new AppTokenCollection();
        tokens.AddRange(await _dbCentre.GetQuery<AppToken>().Where(t => t.AppClientId == clientId)
            .OrderBy(t => t.CreatedOnUtc).ToListAsync());
        return tokens;
    }
}
