using Microsoft.AspNetCore.Identity;
using TorroZo.Common.Accounts;
using TorroZo.Data.Repositories.Accounts;

namespace TorroZo.Services.Old.Accounts;

/// <summary>
/// Signs in users of the legacy generation, whose passwords the former identity store hashed
/// </summary>
public class LegacyUserService : IOEliteService
{
    private readonly UserRepository _userRepository;
    private readonly PasswordHasher<User> _passwordHasher = new();

    public LegacyUserService(UserRepository userRepository)
    {
        _userRepository = userRepository;
    }

    /// <summary>
    /// The legacy user with the e-mail address or user name when the password matches its stored hash (either format of the
    /// former identity store); otherwise null
    /// </summary>
    public async Task<User?> AuthenticateLegacyUserAsync(string emailOrUsername, string password)
    {
        var user = await _userRepository.GetUserAsync(userId: 0, email: emailOrUsername)
                   ?? await _userRepository.GetUserAsync(username: emailOrUsername);
        if (user == null || string.IsNullOrEmpty(user.PasswordHash) || string.IsNullOrEmpty(password))
            return null;
        var result = _passwordHasher.VerifyHashedPassword(user, user.PasswordHash, password);
        return result is PasswordVerificationResult.Success or PasswordVerificationResult.SuccessRehashNeeded ? user : null;
    }
}
