namespace TorroZo.Services.Obelisk.ProtocolGateways;

/// <summary>
/// Interface for IMAP protocol gateway operations
/// </summary>
public interface IImapProtocolGateway
{
    /// <summary>
    /// Authenticates a user for IMAP access
    /// </summary>
    /// <param name="username">Username</param>
    /// <param name="password">Password</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Authentication result</returns>
    Task<bool> AuthenticateAsync(string username, string password, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Lists mailbox folders for a user
    /// </summary>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Array of folder names</returns>
    Task<string[]> ListFoldersAsync(CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Gets messages from a specific folder
    /// </summary>
    /// <param name="folder">Folder name</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Array of message identifiers</returns>
    Task<string[]> GetMessagesAsync(string folder, CancellationToken cancellationToken = default);
}
