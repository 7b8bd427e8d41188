using System.Xml.Linq;

namespace TorroZo.Services.Obelisk.WebDav;

/// <summary>
/// Interface for CardDAV WebDAV service implementation (RFC 6352)
/// </summary>
public interface ICardDavWebDavService : IWebDavService
{
    /// <summary>
    /// Processes an address book REPORT request for querying or multi-gets
    /// </summary>
    /// <param name="path">The address book path</param>
    /// <param name="reportRequest">The parsed XML report request</param>
    /// <param name="userId">The authenticated user ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Multi-status response with contact data</returns>
    Task<MultiStatusResponse> ProcessAddressBookReportAsync(string path, XDocument reportRequest,
        string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the address book home collection for a user
    /// </summary>
    /// <param name="userId">The authenticated user ID</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Path to user's address book home</returns>
    Task<string> GetAddressBookHomeAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets supported address data types for this CardDAV implementation
    /// </summary>
    /// <returns>Array of supported address data types</returns>
    string[] GetSupportedAddressDataTypes();
}
