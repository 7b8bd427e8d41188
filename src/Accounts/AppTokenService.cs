/*
 * Passes calls straight to the token repository: one method stores a new app token, and the other
 * fetches a client's token collection by numeric id, with no checks or changes here.
 */
using TorroZo.Common.Accounts;
using TorroZo.Common.Security;
using TorroZo.Data.Repositories.Accounts;

namespace TorroZo.Services.Accounts;

public class AppTokenService : IOEliteService
{
    private readonly AppTokenRepository _appTokenRepository;

    public AppTokenService(AppTokenRepository appTokenRepository)
    {
        _appTokenRepository = appTokenRepository;
    }

    public Task<AppToken> CreateAppTokenAsync(AppToken appToken) =>
        _appTokenRepository.CreateAppTokenAsync(appToken);

    public Task<AppTokenCollection> GetAppTokensByClientAsync(long clientId) =>
        _appTokenRepository.GetAppTokensByClientAsync(clientId);
}
