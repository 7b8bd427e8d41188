/*
 * Signs HMAC-SHA256 access tokens from a UserSession and validates them back into a rebuilt
 * UserSession. It keeps two kinds of distributed-cache entries: 'refresh_token:{token}' holding
 * 'userId|sessionId', and 'blacklist:{token}' marking revoked access tokens. The constructor
 * settles the configuration once and builds the validation parameters that ValidateToken and
 * GetPrincipalFromToken share. RefreshTokenAsync trades one cached refresh token for a new
 * session, access token and refresh token. ValidateToken does not look at the blacklist, so
 * IsTokenBlacklistedAsync is a separate call.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using TorroZo.Data.Repositories;
using Microsoft.Extensions.Caching.Distributed;
using TorroZo.Services.Obelisk.Configuration;

namespace TorroZo.Services.Obelisk.Security;

public class JwtService : IJwtService
{
    private readonly ILogger<JwtService> _logger;
    private readonly JwtConfiguration _jwtConfig;
    private readonly IDistributedCache _cache;
    private readonly DbCentre _dbCentre;
    private readonly JwtSecurityTokenHandler _tokenHandler;
    /// <summary>
    /// Built once and shared by ValidateToken and GetPrincipalFromToken, so both accept exactly the
    /// same tokens.
    /// </summary>
    private readonly TokenValidationParameters _tokenValidationParameters;

    public JwtService(
        ILogger<JwtService> logger,
        IOptions<JwtConfiguration> jwtConfig,
        IDistributedCache cache,
        DbCentre dbCentre,
        IConfiguration configuration
    )
    {
        _logger = logger;
        _cache = cache;
        _dbCentre = dbCentre;
        _tokenHandler = new JwtSecurityTokenHandler();

        // Try to get JWT configuration from IOptions first
        var jwtOptions = jwtConfig?.Value;
        // IOptions is used only when it carries a non-empty SecretKey; options with other values
        // but no key are ignored as a whole, and the raw 'Jwt' section is read instead.
        if (jwtOptions != null && !string.IsNullOrEmpty(jwtOptions.SecretKey))
        {
            _jwtConfig = jwtOptions;
            _logger.LogDebug("JWT configuration loaded from IOptions");
        }
        else
        {
            // Manual configuration binding
            var jwtSection = configuration.GetSection("Jwt");

            // These defaults stay when a key is absent or not an integer, e.g.
            // AccessTokenExpiryMinutes = "abc" leaves 60 minutes.
            int accessTokenExpiry = 60;
            int refreshTokenExpiry = 30;

            if (int.TryParse(jwtSection["AccessTokenExpiryMinutes"], out var tempExpiry))
                accessTokenExpiry = tempExpiry;

            if (int.TryParse(jwtSection["RefreshTokenExpiryDays"], out var tempRefreshExpiry))
                refreshTokenExpiry = tempRefreshExpiry;

            _jwtConfig = new JwtConfiguration
            {
                SecretKey = jwtSection["SecretKey"] ?? "",
                Issuer = jwtSection["Issuer"] ?? "",
                Audience = jwtSection["Audience"] ?? "",
                AccessTokenExpiryMinutes = accessTokenExpiry,
                RefreshTokenExpiryDays = refreshTokenExpiry,
                Algorithm = jwtSection["Algorithm"] ?? "HS256"
            };
            _logger.LogWarning("JWT configuration loaded from direct IConfiguration access - IOptions binding may need review");
        }

        _logger.LogInformation("JWT Service initialized - Issuer: '{Issuer}', Audience: '{Audience}'",
            _jwtConfig.Issuer ?? "NULL",
            _jwtConfig.Audience ?? "NULL");
        // Reports the raw IOptions values, not _jwtConfig; the secret is masked, and -1 means the
        // IOptions value itself was null.
        _logger.LogInformation("IOptions Value access - SecretKey: '{SecretKey}', AccessTokenExpiryMinutes: {TokenExpiry}",
            string.IsNullOrEmpty(jwtConfig.Value?.SecretKey) ? "NULL" : "***",
            jwtConfig.Value?.AccessTokenExpiryMinutes ?? -1);

        // Validate configuration
        if (string.IsNullOrEmpty(_jwtConfig.SecretKey))
        {
            var errorMsg = $"JWT SecretKey is required but not configured. SecretKey='{_jwtConfig.SecretKey}', Issuer='{_jwtConfig.Issuer}', Audience='{_jwtConfig.Audience}'. Please set Jwt:SecretKey in appsettings.json";
            throw new InvalidOperationException(errorMsg);
        }

        // Counts characters, not bytes; the key is the UTF-8 encoding, so 16 ASCII characters give
        // a 128-bit HMAC key.
        if (_jwtConfig.SecretKey.Length < 16)
        {
            throw new InvalidOperationException("JWT SecretKey must be at least 16 characters long for security");
        }

        // The same UTF-8 bytes of SecretKey sign tokens in GenerateAccessToken, so both key
        // constructions must stay identical or every signature check fails. ClockSkew lets a token
        // pass up to 5 minutes after its exp, e.g. one that expired 3 minutes ago still validates.
        _tokenValidationParameters = new TokenValidationParameters
        {
            ValidateIssuerSigningKey = true,
            IssuerSigningKey = new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jwtConfig.SecretKey)),
            ValidateIssuer = true,
            ValidIssuer = _jwtConfig.Issuer,
            ValidateAudience = true,
            ValidAudience = _jwtConfig.Audience,
            ValidateLifetime = true,
            ClockSkew = TimeSpan.FromMinutes(5), // Allow 5 minutes clock skew
            RequireExpirationTime = true
        };
    }

    public string GenerateAccessToken(UserSession session)
    {
        try
        {
            // NameIdentifier and sub both carry UserId, while Jti and session_id both carry
            // session.Id; ValidateToken reads NameIdentifier and session_id back, so renaming
            // either breaks the round trip.
            var claims = new List<Claim>
            {
                new(ClaimTypes.NameIdentifier, session.UserId),
                new(ClaimTypes.Name, session.Username),
                new(JwtRegisteredClaimNames.Sub, session.UserId),
                new(JwtRegisteredClaimNames.Jti, session.Id),
                new(JwtRegisteredClaimNames.Iat, DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
                    ClaimValueTypes.Integer64),
                new("session_id", session.Id),
                new("protocol", session.Protocol),
                new("client_ip", session.ClientIp)
            };

            // Add roles
            foreach (var role in session.Roles)
            {
                claims.Add(new Claim(ClaimTypes.Role, role));
            }

            // Add permissions
            foreach (var permission in session.Permissions)
            {
                claims.Add(new Claim("permission", permission));
            }

            // Add additional claims
            foreach (var claim in session.Claims)
            {
                // Extra claims are appended as they are, with no de-duplication, so a key equal to
                // a type above adds a second claim of that type.
                claims.Add(new Claim(claim.Key, claim.Value));
            }

            // exp is AccessTokenExpiryMinutes from now, e.g. 60 puts it one hour ahead.
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Subject = new ClaimsIdentity(claims),
                Expires = DateTime.UtcNow.AddMinutes(_jwtConfig.AccessTokenExpiryMinutes),
                Issuer = _jwtConfig.Issuer,
                Audience = _jwtConfig.Audience,
                SigningCredentials = new SigningCredentials(
                    new SymmetricSecurityKey(Encoding.UTF8.GetBytes(_jwtConfig.SecretKey)),
                    SecurityAlgorithms.HmacSha256)
            };

            var token = _tokenHandler.CreateToken(tokenDescriptor);
            var tokenString = _tokenHandler.WriteToken(token);

            _logger.LogDebug("Generated JWT access token for user {UserId} with session {SessionId}",
                session.UserId, session.Id);
            return tokenString;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error generating JWT access token for user {UserId}", session.UserId);
            throw;
        }
    }

    public string GenerateRefreshToken()
    {
        // 64 random bytes always encode to 88 Base64 characters ending in '=='; the string becomes
        // part of a cache key in RefreshTokenAsync.
        var randomNumber = new byte[64];
        using (var rng = RandomNumberGenerator.Create())
        {
            rng.GetBytes(randomNumber);
            return Convert.ToBase64String(randomNumber);
        }
    }

    public TokenValidationResult ValidateToken(string token)
    {
        try
        {
            // Throws on a bad signature, issuer, audience or lifetime; the catch blocks below turn
            // those failures into results.
            var principal = _tokenHandler.ValidateToken(token, _tokenValidationParameters, out var validatedToken);

            if (validatedToken is not JwtSecurityToken jwtToken)
            {
                return new TokenValidationResult { IsValid = false, ErrorMessage = "Invalid token format" };
            }

            // Extract session information
            var sessionId = principal.FindFirst("session_id")?.Value;
            var userId = principal.FindFirst(ClaimTypes.NameIdentifier)?.Value;
            var username = principal.FindFirst(ClaimTypes.Name)?.Value;

            // A correctly signed token that lacks either claim is rejected here.
            if (string.IsNullOrEmpty(sessionId) || string.IsNullOrEmpty(userId))
            {
                return new TokenValidationResult { IsValid = false, ErrorMessage = "Missing required claims" };
            }

            // Create session object
            var session = new UserSession
            {
                Id = sessionId,
                UserId = userId,
                Username = username ?? "",
                JwtToken = token,
                ExpiresAt = jwtToken.ValidTo,
                LastAccessedAt = DateTime.UtcNow,
                Protocol = principal.FindFirst("protocol")?.Value ?? "",
                ClientIp = principal.FindFirst("client_ip")?.Value ?? "",
                Roles = principal.FindAll(ClaimTypes.Role).Select(c => c.Value).ToList(),
                Permissions = principal.FindAll("permission").Select(c => c.Value).ToList(),
                IsActive = true
            };

            // The session is rebuilt from claims only, so entries added from session.Claims are
            // not restored. IsExpired can be true while IsValid is true inside the skew window,
            // e.g. 2 minutes past exp.
            return new TokenValidationResult
            {
                IsValid = true,
                Session = session,
                ExpiresAt = jwtToken.ValidTo,
                IsExpired = jwtToken.ValidTo < DateTime.UtcNow
            };
        }
        catch (SecurityTokenExpiredException)
        {
            // Must stay ahead of the SecurityTokenException catch because it derives from it;
            // otherwise expired tokens would come back with IsExpired false.
            return new TokenValidationResult { IsValid = false, IsExpired = true, ErrorMessage = "Token has expired" };
        }
        catch (SecurityTokenException ex)
        {
            _logger.LogWarning("Token validation failed: {Message}", ex.Message);
            return new TokenValidationResult { IsValid = false, ErrorMessage = ex.Message };
        }
        catch (Exception ex)
        {
            // Anything that is not a SecurityTokenException, such as a null token, ends here.
            _logger.LogError(ex, "Error validating JWT token");
            return new TokenValidationResult { IsValid = false, ErrorMessage = "Token validation error" };
        }
    }

    /// <summary>
    /// Runs the same checks as ValidateToken but gives null for every failure, expiry included, and
    /// requires neither session_id nor NameIdentifier.
    /// </summary>
    public ClaimsPrincipal? GetPrincipalFromToken(string token)
    {
        try
        {
            var principal = _tokenHandler.ValidateToken(token, _tokenValidationParameters, out _);
            return principal;
        }
        catch
        {
            return null;
        }
    }

    public async Task<UserSession?> RefreshTokenAsync(string refreshToken, CancellationToken cancellationToken = default)
    {
        try
        {
            // Get refresh token from cache
            var refreshTokenKey = $"refresh_token:{refreshToken}";
            // The key format must match the one written below and the one in
            // RevokeRefreshTokenAsync; a missing entry means the token is unknown or older than
            // RefreshTokenExpiryDays.
            var refreshTokenData = await _cache.GetStringAsync(refreshTokenKey, cancellationToken);

            if (string.IsNullOrEmpty(refreshTokenData))
            {
                _logger.LogWarning("Refresh token not found or expired");
                return null;
            }

            // Extract session information from refresh token data
            var tokenParts = refreshTokenData.Split('|');
            // Fewer than two '|'-separated fields count as unknown; the method returns null and
            // leaves the entry in place.
            if (tokenParts.Length < 2)
                return null;

            // Only the user id carries over: the new session gets a fresh Guid, and Username is
            // set to the user id because the cached value holds no name.
            var userId = tokenParts[0];
            var sessionId = tokenParts[1];

            // Create new session
            var newSession = new UserSession
            {
                Id = Guid.NewGuid().ToString(),
                UserId = userId,
                Username = userId,
                RefreshToken = GenerateRefreshToken(),
                CreatedAt = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddMinutes(_jwtConfig.AccessTokenExpiryMinutes),
                IsActive = true
            };

            // The access token is signed from this partly filled session, so it carries only the
            // members set above plus whatever UserSession holds by default.
            newSession.JwtToken = GenerateAccessToken(newSession);

            // Store new refresh token
            var newRefreshTokenKey = $"refresh_token:{newSession.RefreshToken}";
            // With the default of 30 days, the new entry lives 30 days regardless of the access
            // token's minutes.
            var expiry = TimeSpan.FromDays(_jwtConfig.RefreshTokenExpiryDays);
            // The new token is stored before the old one is removed, so if this write throws, the
            // old refresh token stays cached and can be presented again.
            await _cache.SetStringAsync(newRefreshTokenKey, $"{userId}|{newSession.Id}",
                new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = expiry }, cancellationToken);

            // Remove old refresh token
            await _cache.RemoveAsync(refreshTokenKey, cancellationToken);

            _logger.LogInformation("Refreshed token for user {UserId}", userId);
            return newSession;
        }
        catch (Exception ex)
        {
            // Any cache or signing failure gives null, the same result as an unknown token.
            _logger.LogError(ex, "Error refreshing token");
            return null;
        }
    }

    public async Task<bool> RevokeRefreshTokenAsync(string refreshToken,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var refreshTokenKey = $"refresh_token:{refreshToken}";
            // Returns true once the removal completes, whether or not the key existed; access
            // tokens already issued stay valid until they are blacklisted or expire.
            await _cache.RemoveAsync(refreshTokenKey, cancellationToken);
            _logger.LogInformation("Revoked refresh token");
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error revoking refresh token");
            return false;
        }
    }

    public TimeSpan? GetTokenTimeRemaining(string token)
    {
        try
        {
            // ReadJwtToken only decodes, with no signature, issuer or lifetime check. Zero or
            // negative time left gives null, so null means either an unreadable token or an
            // expired one.
            var jwtToken = _tokenHandler.ReadJwtToken(token);
            var timeRemaining = jwtToken.ValidTo - DateTime.UtcNow;
            return timeRemaining.TotalSeconds > 0 ? timeRemaining : null;
        }
        catch
        {
            return null;
        }
    }

    public string? GetUserIdFromToken(string token)
    {
        try
        {
            var jwtToken = _tokenHandler.ReadJwtToken(token);
            // The value comes from the undecoded-and-unverified payload, so it is returned even
            // when the signature would not validate or the token has expired. The handler writes
            // NameIdentifier as 'nameid' in the payload.
            return jwtToken.Claims.FirstOrDefault(c => c.Type == JwtRegisteredClaimNames.NameId)?.Value;
        }
        catch
        {
            return null;
        }
    }

    public string? GetUsernameFromToken(string token)
    {
        try
        {
            var jwtToken = _tokenHandler.ReadJwtToken(token);
            // Uses the same unverified decoding as GetUserIdFromToken, reading the Name claim, which
            // the handler writes as 'unique_name'.
            return jwtToken.Claims.FirstOrDefault(c => c.Type == JwtRegisteredClaimNames.UniqueName)?.Value;
        }
        catch
        {
            return null;
        }
    }

    public async Task<bool> IsTokenBlacklistedAsync(string token, CancellationToken cancellationToken = default)
    {
        try
        {
            // Keyed by the whole token string; any non-empty cached value counts as blacklisted.
            var blacklistKey = $"blacklist:{token}";
            var isBlacklisted = await _cache.GetStringAsync(blacklistKey, cancellationToken);
            return !string.IsNullOrEmpty(isBlacklisted);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking token blacklist");
            // A cache failure reports the token as blacklisted, so callers that reject blacklisted
            // tokens deny access while the cache is unreachable.
            return true;
        }
    }

    public async Task<bool> BlacklistTokenAsync(string token, DateTime expiry,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var blacklistKey = $"blacklist:{token}";
            // expiry is measured against UtcNow, so it must be UTC, such as a token's ValidTo; a
            // local time would shift the entry's lifetime by the UTC offset.
            var timeUntilExpiry = expiry - DateTime.UtcNow;

            // The entry lives exactly until expiry, e.g. a token with 10 minutes left gets a
            // 10-minute entry; an expiry already past stores nothing and returns false.
            if (timeUntilExpiry.TotalSeconds > 0)
            {
                await _cache.SetStringAsync(blacklistKey, "blacklisted",
                    new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = timeUntilExpiry },
                    cancellationToken);
                _logger.LogInformation("Blacklisted JWT token");
                return true;
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error blacklisting token");
            return false;
        }
    }
}
