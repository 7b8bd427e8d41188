using System.Xml.Linq;

namespace TorroZo.Services.Obelisk.WebDav;

/// <summary>
/// CalDAV service interface that extends WebDAV functionality for calendar operations (RFC 4791)
/// </summary>
public interface ICalDavWebDavService : IWebDavService
{
    /// <summary>
    /// Processes CalDAV REPORT requests for calendar queries and multiget operations.
    /// </summary>
    /// <param name="path">The calendar path.</param>
    /// <param name="reportRequest">The parsed XML report request.</param>
    /// <param name="userId">The authenticated user identifier.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>A MultiStatusResponse with calendar data.</returns>
    Task<MultiStatusResponse> ProcessCalendarReportAsync(string path, XDocument reportRequest, string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets the calendar home collection path for the authenticated user.
    /// </summary>
    /// <param name="userId">The authenticated user identifier.</param>
    /// <param name="cancellationToken">Cancellation token.</param>
    /// <returns>The calendar home path.</returns>
    Task<string> GetCalendarHomeAsync(string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets supported calendar component types.
    /// </summary>
    /// <returns>Array of supported calendar component types.</returns>
    string[] GetSupportedCalendarComponents();
}
