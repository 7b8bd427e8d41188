/*
 * Authenticates an app client by client id and secret, then issues an HS256-signed JWT access
 * token and a GUID refresh token. AuthenticateAppClientAsync continues only for a found client
 * with a positive LegacyId; otherwise it throws UnauthorizedAccessException.
 * GenerateAuthTokenResponse reads the token lifetimes from the shared config and builds the access
 * token. It then stores the refresh token as an active AppToken row keyed by LegacyId and returns
 * both tokens with their lifetimes in seconds. The two lookup overloads delegate to the client
 * repository.
 */
using TorroZo.Common.Accounts;
using TorroZo.Common.Security;
using TorroZo.Data.Repositories.Accounts;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;

namespace TorroZo.Services.Accounts;

public class AppClientService : IOEliteService
{
    /// <summary>
    /// Supplies the signing secret, the issuer and the token lifetimes for every token issued here.
    /// </summary>
    private readonly OeCore _config;
    private readonly AppClientRepository _appClientRepository;
    private readonly AppTokenRepository _appTokenRepository;

    public AppClientService(OeCore oeCore, AppClientRepository appClientRepository, AppTokenRepository appTokenRepository)
    {
        _config = oeCore;
        _appClientRepository = appClientRepository;
        _appTokenRepository = appTokenRepository;
    }

    public Task<AppClient> GetAppClientAsync(string clientId, string? clientSecret = null) =>
        _appClientRepository.GetAppClientAsync(clientId, clientSecret);


    public Task<AppClient> GetAppClientAsync(long clientId) =>
        _appClientRepository.GetAppClientAsync(clientId);

    public async Task<AuthTokenResponse> AuthenticateAppClientAsync(string clientId, string? clientSecret)
    {
        var appClient = await _appClientRepository.GetAppClientAsync(clientId, clientSecret);
        // A null client makes the lifted comparison false, so both a missing client and one with
        // LegacyId 0 fall through to the exception.
        if (appClient?.LegacyId > 0)
            return await GenerateAuthTokenResponse(appClient);

        throw new UnauthorizedAccessException("Invalid clientId or clientSecret");
    }

    /// <summary>
    /// The refresh row is written before the response is built, so if the insert throws, no tokens
    /// are returned.
    /// </summary>
    public async Task<AuthTokenResponse> GenerateAuthTokenResponse(AppClient appClient)
    {
        var accessTokenExpiresOn = DateTime.UtcNow.AddMinutes(_config.AppClientAccessTokenExpiryInMinutes);
        // This expiry is stamped on the stored refresh row, for example 30 configured days gives a
        // row that expires 30 days after now.
        var refreshTokenExpiresOn = DateTime.UtcNow.AddDays(_config.AppClientRefreshTokenExpiryInDays);

        // Generate access token
        var accessToken = GenerateAccessToken(appClient, _config.AppClientAccessTokenExpiryInMinutes);

        // Generate refresh token
        var refreshToken = GenerateRefreshToken();

        // Store refresh token in database
        await _appTokenRepository.CreateAppTokenAsync(new AppToken()
        {
            AppClientId = appClient.LegacyId,
            ConcurrencyToken = Guid.NewGuid().ToString(),
            CreatedOnUtc = DateTime.UtcNow,
            ExpiresOnUtc = refreshTokenExpiresOn,
            Payload = refreshToken,
            Status = EntityStatus.Active,
            Subject = appClient.AccountId.ToString(),
            TokenType = AppTokenType.Refresh
        });

        // With 60 minutes and 30 days configured, ExpiresIn is 3600 and RefreshExpiresIn is
        // 2592000.
        return new AuthTokenResponse
        {
            AccessToken = accessToken,
            RefreshToken = refreshToken,
            ExpiresIn = _config.AppClientAccessTokenExpiryInMinutes * 60, // Convert to seconds
            RefreshExpiresIn = _config.AppClientRefreshTokenExpiryInDays * 24 * 60 * 60 // Convert to seconds
        };
    }

    /// <summary>
    /// The key is the UTF-8 bytes of one global secret shared by all clients, and each call gives
    /// it a new GUID KeyId, so the kid differs on every token.
    /// </summary>
    private string GenerateAccessToken(AppClient appClient, int accessTokenExpiryInMinutes = 60)
    {
        var key = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_config.AppClientGlobalSecretKey));
        key.KeyId = Guid.NewGuid().ToString();

        var credentials = new SigningCredentials(key, SecurityAlgorithms.HmacSha256);

        var claims = new[]
        {
            new Claim(JwtRegisteredClaimNames.Sub, appClient.ClientId),
            new Claim(JwtRegisteredClaimNames.Iss, _config.AppClientTorroZoApiIssuer),
            new Claim("MerchantId", appClient.AccountId.ToString()),
            new Claim("SiteId", appClient.SiteId.ToString()),
            new Claim("Type", appClient.Type.ToString()),
            new Claim("ConsentType", appClient.ConsentType.ToString())
        };

        // The audience is fixed, and the expiry counts from now by the given minutes, which
        // GenerateAuthTokenResponse takes from config.
        var token = new JwtSecurityToken(
            issuer: _config.AppClientTorroZoApiIssuer,
            audience: "oe-site",
            claims: claims,
            expires: DateTime.UtcNow.AddMinutes(accessTokenExpiryInMinutes),
            signingCredentials: credentials
        );

        // TryAdd leaves any kid already in the header in place instead of throwing.
        token.Header.TryAdd("kid", key.KeyId); // Optional but recommended for key identification

        return new JwtSecurityTokenHandler().WriteToken(token);
    }

    /// <summary>
    /// The same GUID string is returned to the caller and stored as the row's Payload.
    /// </summary>
    private string GenerateRefreshToken() =>
        Guid.NewGuid().ToString();
}
