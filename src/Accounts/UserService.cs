/*
 * Fetches one user through the user repository, passing the id, email, owner account and sales
 * channel filters unchanged, and each filter defaults to zero or null when omitted.
 */
using TorroZo.Data.Repositories.Accounts;
using TorroZo.Common.Accounts;

namespace TorroZo.Services.Accounts;

public class UserService : IOEliteService
{
    private readonly UserRepository _userRepository;

    public UserService(UserRepository userRepository)
    {
        _userRepository = userRepository;
    }

    public Task<User> GetUserAsync(long userId = 0, string? email = null, long ownerAccountId = 0, long salesChannelId = 0) =>
        _userRepository.GetUserAsync(userId: userId, email: email, ownerAccountId: ownerAccountId, salesChannelId: salesChannelId);
}
