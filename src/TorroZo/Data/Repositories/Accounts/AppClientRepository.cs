using TorroZo.Common.Accounts;

namespace TorroZo.Data.Repositories.Accounts;

/// <summary>
/// Legacy app clients (machine clients signing in with an id and a secret)
/// </summary>
public class AppClientRepository
{
    private readonly DbCentre _dbCentre;

    public AppClientRepository(DbCentre dbCentre)
    {
        _dbCentre = dbCentre;
    }

    /// <summary>The client with the given client id and secret (a client without a secret is found by a null one)</summary>
    public async Task<AppClient> GetAppClientAsync(string clientId, string? clientSecret = null) =>
        await _dbCentre.GetQuery<AppClient>().Where(c => c.ClientId == clientId && c.ClientSecret == clientSecret).FirstOrDefaultAsync();

    /// <summary>The client with the given legacy id</summary>
    public async Task<AppClient> GetAppClientAsync(long clientId) =>
        await _dbCentre.GetQuery<AppClient>().Where(c => c.LegacyId == clientId).FirstOrDefaultAsync();
}
