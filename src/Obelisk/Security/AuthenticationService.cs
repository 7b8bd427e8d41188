/*
 * Authenticates mail users against the user repository and manages JWT-backed sessions.
 * AuthenticateAsync checks for a missing user, an active lock, an inactive account and the
 * password, in that order. A successful result carries the user, which the caller passes to
 * CreateSessionAsync. That method issues access and refresh tokens, keeps the session in a
 * lock-guarded dictionary keyed by access token, and stores the refresh mapping in the distributed
 * cache. ValidateSessionAsync takes its session from the token validation result rather than the
 * dictionary, so InvalidateSessionAsync both removes the dictionary entry and blacklists the
 * token. Most public methods turn exceptions into a failure value, while CreateSessionAsync
 * rethrows.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Caching.Distributed;
using TorroZo.Common.Obelisk.Email;
using TorroZo.Data.Repositories.Obelisk.Email;
using System.Diagnostics.CodeAnalysis;

namespace TorroZo.Services.Obelisk.Security;

[SuppressMessage("ReSharper", "UnusedParameter.Local")]
public class AuthenticationService: IAuthenticationService
{
    private readonly MailUserRepository _userRepository;
    private readonly ILogger<AuthenticationService> _logger;
    private readonly IJwtService _jwtService;
    private readonly IDistributedCache _cache;

    // In-memory cache for active JWT sessions for performance
    private readonly Dictionary<string, UserSession> _activeSessions = new();
    /// <summary>
    /// Every read and write of _activeSessions happens inside a lock on this object, because a
    /// Dictionary is not safe for concurrent use from parallel requests.
    /// </summary>
    private readonly object _sessionLock = new();

    public AuthenticationService(
        MailUserRepository userRepository,
        ILogger<AuthenticationService> logger,
        IJwtService jwtService,
        IDistributedCache cache)
    {
        _userRepository = userRepository;
        _logger = logger;
        _jwtService = jwtService;
        _cache = cache;
    }

    /// <summary>
    /// Authenticates a user with username and password.
    /// Updates login attempt tracking and account lockout status.
    /// </summary>
    public async Task<AuthenticationResult> AuthenticateAsync(
        string username,
        string password,
        string protocol,
        string clientIp,
        CancellationToken cancellationToken = default)
    {
        // Only a request that reaches the password check is recorded through UpdateLoginInfoAsync;
        // unknown, locked and inactive accounts return before any attempt is stored.
        try
        {
            _logger.LogInformation("Authentication attempt for user {Username} from {ClientIP} via {Protocol}",
                username, clientIp, protocol);

            // Get user from repository
            var user = await _userRepository.GetByUsernameAsync(username, cancellationToken);
            if (user == null)
            {
                // The message matches the wrong-password case, so the text shown to a client does
                // not reveal whether the username exists; only FailureReason tells the two apart.
                _logger.LogWarning("Authentication failed: User {Username} not found", username);
                return new AuthenticationResult
                {
                    IsSuccessful = false,
                    ErrorMessage = "Invalid username or password",
                    FailureReason = AuthenticationFailureReason.UserNotFound
                };
            }

            // Check if account is locked
            if (user.AccountLockedUntil.HasValue)
            {
                // A lock time that is not in the future is passed over here, so the user goes on
                // to the active and password checks; a lock ending exactly now counts as expired.
                if (user.AccountLockedUntil.Value > DateTime.UtcNow)
                {
                    _logger.LogWarning("Authentication failed: Account {Username} is locked until {LockedUntil}",
                        username, user.AccountLockedUntil);
                    return new AuthenticationResult
                    {
                        IsSuccessful = false,
                        ErrorMessage = $"Account is locked until {user.AccountLockedUntil:yyyy-MM-dd HH:mm:ss} UTC",
                        FailureReason = AuthenticationFailureReason.AccountLocked
                    };
                }
            }

            // Check if account is active
            if (!user.IsActive)
            {
                _logger.LogWarning("Authentication failed: Account {Username} is inactive", username);
                return new AuthenticationResult
                {
                    IsSuccessful = false,
                    ErrorMessage = "Account is inactive",
                    FailureReason = AuthenticationFailureReason.AccountInactive
                };
            }

            // Verify password using the repository's password verification method
            var isPasswordValid = MailUserRepository.VerifyPassword(password, user.PasswordHash);
            // Update login information
            await _userRepository.UpdateLoginInfoAsync(user.Id.ToString(), isPasswordValid, cancellationToken);

            // UpdateLoginInfoAsync runs before this branch, so both failed and successful
            // passwords are recorded. If that update throws, the catch below reports SystemError
            // even for a correct password.
            if (!isPasswordValid)
            {
                _logger.LogWarning("Authentication failed: Invalid password for user {Username}", username);

                return new AuthenticationResult
                {
                    IsSuccessful = false,
                    ErrorMessage = "Invalid username or password",
                    FailureReason = AuthenticationFailureReason.InvalidCredentials
                };
            }

            _logger.LogInformation("Authentication successful for user {Username} from {ClientIP} via {Protocol}",
                username, clientIp, protocol);

            // No session exists yet at this point; the caller must call CreateSessionAsync with
            // this User to obtain tokens.
            return new AuthenticationResult
            {
                IsSuccessful = true,
                User = user
            };
        }
        catch (Exception ex)
        {
            // The catch also takes OperationCanceledException, so a cancelled request is reported
            // as SystemError rather than thrown.
            _logger.LogError(ex, "System error during authentication for user {Username}", username);
            return new AuthenticationResult
            {
                IsSuccessful = false,
                ErrorMessage = "System error during authentication",
                FailureReason = AuthenticationFailureReason.SystemError
            };
        }
    }

    /// <summary>
    /// Creates a new user session for a successfully authenticated user using JWT.
    /// </summary>
    public async Task<UserSession> CreateSessionAsync(
        MailUser user,
        string protocol,
        string clientIp,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Roles come from user.Roles when it has at least one entry. Otherwise an admin gets
            // Admin and User, and anyone else gets User alone; for example, an admin with an empty
            // role list ends up with Admin and User. ExpiresAt and TokenExpiry each read the clock
            // separately, so they can differ by a tiny amount.
            var session = new UserSession
            {
                Id = Guid.NewGuid().ToString(),
                UserId = user.Id.ToString(),
                Username = user.Username,
                User = user,
                Protocol = protocol,
                ClientIp = clientIp,
                RefreshToken = _jwtService.GenerateRefreshToken(),
                CreatedAt = DateTime.UtcNow,
                ExpiresAt = DateTime.UtcNow.AddHours(24), // 24 hour default
                TokenExpiry = DateTime.UtcNow.AddHours(24),
                IsActive = true,
                Roles = user.Roles?.Any() == true ? user.Roles.ToList() : (user.IsAdmin ? new List<string> { "Admin", "User" } : new List<string> { "User" }),
                Permissions = new List<string> { "mail:access", "mail:read", "mail:send" } // Default permissions
            };

            // Generate JWT token
            session.JwtToken = _jwtService.GenerateAccessToken(session);

            // Cache in memory for performance
            lock (_sessionLock)
            {
                // The key is the access token string, so GenerateAccessToken must run first.
                // InvalidateSessionAsync and CleanupExpiredSessions rely on this key.
                _activeSessions[session.JwtToken] = session;
            }

            // Cache refresh token mapping
            var refreshKey = $"refresh_token:{session.RefreshToken}";
            // The cached value is "userId|sessionId" under the refresh-token key and lives 30
            // days, far longer than the 24-hour access token.
            await _cache.SetStringAsync(refreshKey, $"{session.UserId}|{session.Id}",
                new DistributedCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = TimeSpan.FromDays(30) // Refresh token lasts 30 days
                }, cancellationToken);

            _logger.LogInformation("Created JWT session {SessionId} for user {Username} via {Protocol}",
                session.Id, user.Username, protocol);

            return session;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating session for user {Username}", user.Username);
            // Unlike the other methods, a failure here is rethrown, so callers never receive a
            // half-built session.
            throw;
        }
    }


    /// <summary>
    /// Validates a JWT token and returns the associated session.
    /// Also updates the last accessed time.
    /// </summary>
    public async Task<UserSession> ValidateSessionAsync(
        string token,
        string protocol,
        CancellationToken cancellationToken = default)
    {
        // Checks run in order: blacklist, signature validity, expiry, presence of a session,
        // active flag, then protocol. The first failing check returns null, so callers cannot tell
        // the reasons apart.
        try
        {
            // First check if token is blacklisted
            if (await _jwtService.IsTokenBlacklistedAsync(token, cancellationToken))
            {
                _logger.LogWarning("Attempted to validate blacklisted token");
                return null;
            }

            // Validate JWT token locally first
            var validation = _jwtService.ValidateToken(token);
            if (!validation.IsValid)
            {
                _logger.LogWarning("JWT token validation failed: {Error}", validation.ErrorMessage);
                return null;
            }

            // Expiry is tested apart from IsValid, so an expired token is rejected even if the JWT
            // service reports it as valid.
            if (validation.IsExpired)
            {
                _logger.LogInformation("JWT token has expired");
                return null;
            }

            // The session comes from the token, not from _activeSessions, so a token issued by
            // another instance validates here too. LastAccessedAt is set only on this returned
            // object.
            var session = validation.Session;
            if (session == null)
                return null;

            // Update last accessed time
            session.LastAccessedAt = DateTime.UtcNow;

            // Validate session is still active
            if (!session.IsActive)
            {
                _logger.LogInformation("Inactive session {SessionId} rejected", session.Id);
                return null;
            }

            // Check protocol compatibility if specified
            if (!string.IsNullOrEmpty(session.Protocol) && !string.IsNullOrEmpty(protocol))
            {
                // The protocol check applies only when both sides are non-empty and ignores case.
                // A session made for "IMAP" passes a request for "imap", and an empty request
                // protocol skips the check entirely.
                if (!session.Protocol.Equals(protocol, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.LogWarning("Protocol mismatch for session {SessionId}: expected {ExpectedProtocol}, got {ActualProtocol}",
                        session.Id, session.Protocol, protocol);
                    return null;
                }
            }

            return session;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error validating session token");
            // Errors, including cancellation, also produce null, the same value as an invalid
            // token.
            return null;
        }
    }

    /// <summary>
    /// Invalidates a user session by removing it from the active sessions and blacklisting its token until it expires.
    /// </summary>
    public async Task<bool> InvalidateSessionAsync(
        string token,
        CancellationToken cancellationToken = default)
    {
        try
        {
            UserSession session = null;
            lock (_sessionLock)
            {
                // Removing the entry affects only this instance's dictionary; the blacklist below
                // is what stops ValidateSessionAsync from accepting the token.
                if (_activeSessions.TryGetValue(token, out session))
                {
                    // Remove from active sessions
                    _activeSessions.Remove(token);

                    _logger.LogInformation("Invalidated session {SessionId} for user {Username}",
                        session.Id, session.User?.Username);
                }
            }

            // The token is refused everywhere from now on, whichever instance made the session
            var validation = _jwtService.ValidateToken(token);
            // BlacklistTokenAsync is called only when the token still validates and carries an
            // expiry, which becomes the blacklist entry's lifetime; a token that no longer
            // validates is not blacklisted.
            var blacklisted = validation.IsValid && validation.ExpiresAt.HasValue
                              && await _jwtService.BlacklistTokenAsync(token, validation.ExpiresAt.Value, cancellationToken);

            // The result is true if either step took effect. For example, a token issued by
            // another instance is absent from the dictionary, but it returns true once
            // blacklisted.
            return session != null || blacklisted;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error invalidating session");
            return false;
        }
    }

    /// <summary>
    /// Checks if a user exists and is active.
    /// </summary>
    public async Task<bool> UserExistsAsync(string username, CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await _userRepository.GetByUsernameAsync(username, cancellationToken);
            // An existing but inactive user yields false, the same as an unknown user or a
            // repository error.
            return user != null && user.IsActive;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking if user {Username} exists", username);
            return false;
        }
    }

    /// <summary>
    /// Checks if a user has permission to perform a specific action.
    /// </summary>
    public async Task<bool> CanPerformActionAsync(
        UserSession session,
        string action,
        string resource,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A null or inactive session is refused before any role lookup.
            if (session == null || !session.IsActive)
                return false;

            // Sessions rebuilt from a token carry no User: their Admin role decides
            var isAdmin = session.User?.IsAdmin ?? session.Roles.Contains("Admin", StringComparer.OrdinalIgnoreCase);

            // Admin users can do everything
            if(isAdmin)
                return true;

            // Basic permission checking based on action
            switch (action.ToLowerInvariant())
            {
                // Actions are compared after ToLowerInvariant, so "READ" matches. A null action
                // throws inside the try and results in false.
                case "read":
                case "send":
                case "receive":
                    // All authenticated users can read, send, receive
                    return true;

                // Admins have already returned true above, so these cases are reached only with
                // isAdmin false and return false.
                case "admin":
                case "manage_users":
                case "system_config":
                    return isAdmin;

                default:
                    // Any action not listed is denied and logged.
                    _logger.LogWarning("Unknown action requested: {Action} for user {Username}",
                        action, session.Username);
                    return false;
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking authorization for action {Action}", action);
            return false;
        }
    }


    /// <summary>
    /// Updates the last login timestamp for a user.
    /// </summary>
    public async Task<bool> UpdateLastLoginAsync(string userId, CancellationToken cancellationToken = default)
    {
        // Passes true as the success flag, so the repository records this as a successful login.
        try
        {
            // Update login info with successful login
            return await _userRepository.UpdateLoginInfoAsync(userId, true, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error updating last login for user {UserId}", userId);
            return false;
        }
    }

    /// <summary>
    /// Gets account lockout status.
    /// </summary>
    public async Task<bool> IsAccountLockedAsync(string username, CancellationToken cancellationToken = default)
    {
        try
        {
            var user = await _userRepository.GetByUsernameAsync(username, cancellationToken);
            if (user == null)
                return false;

            // This uses the same strict "later than now" rule as AuthenticateAsync; an unknown
            // user or an error gives false.
            return user.AccountLockedUntil.HasValue && user.AccountLockedUntil.Value > DateTime.UtcNow;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error checking if account {Username} is locked", username);
            return false;
        }
    }

    /// <summary>
    /// Generates a secure session token.
    /// </summary>
    private static string GenerateSessionToken()
    {
        // The 32 random bytes give a 44-character Base64 string with one '=' of padding. The
        // replacements make it URL-safe and drop the padding, leaving 43 characters.
        var bytes = new byte[32];
        using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create())
        {
            rng.GetBytes(bytes);
        }
        return Convert.ToBase64String(bytes).Replace("+", "-").Replace("/", "_").Replace("=", "");
    }

    /// <summary>
    /// Cleanup expired sessions from memory cache.
    /// Should be called periodically by a background service.
    /// </summary>
    public void CleanupExpiredSessions()
    {
        try
        {
            lock (_sessionLock)
            {
                // Keys are collected into a list before any removal, so the dictionary is not
                // changed while the Where query enumerates it. Sessions without a TokenExpiry are
                // never removed here.
                var expiredSessions = _activeSessions
                    .Where(kvp => kvp.Value.TokenExpiry.HasValue && kvp.Value.TokenExpiry.Value <= DateTime.UtcNow)
                    .Select(kvp => kvp.Key)
                    .ToList();

                foreach (var token in expiredSessions)
                {
                    _activeSessions.Remove(token);
                }

                if (expiredSessions.Count > 0)
                {
                    _logger.LogInformation("Cleaned up {Count} expired sessions", expiredSessions.Count);
                }
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed, so a periodic caller keeps running after a failed
            // pass.
            _logger.LogError(ex, "Error cleaning up expired sessions");
        }
    }
}
