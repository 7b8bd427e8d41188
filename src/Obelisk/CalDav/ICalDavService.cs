namespace TorroZo.Services.Obelisk.CalDav;

/// <summary>
/// Service interface for CalDAV (Calendaring Extensions to WebDAV) operations
/// </summary>
public interface ICalDavService
{
    /// <summary>
    /// Gets calendar data for a specific calendar
    /// </summary>
    /// <param name="calendarId">Calendar identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Calendar data in iCalendar format</returns>
    Task<string> GetCalendarDataAsync(string calendarId, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Creates a new calendar event
    /// </summary>
    /// <param name="calendarId">Calendar identifier</param>
    /// <param name="eventData">Event data in iCalendar format</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if successful, false otherwise</returns>
    Task<bool> CreateEventAsync(string calendarId, string eventData, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Updates an existing calendar event
    /// </summary>
    /// <param name="calendarId">Calendar identifier</param>
    /// <param name="eventId">Event identifier</param>
    /// <param name="eventData">Updated event data in iCalendar format</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if successful, false otherwise</returns>
    Task<bool> UpdateEventAsync(string calendarId, string eventId, string eventData, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Deletes a calendar event
    /// </summary>
    /// <param name="calendarId">Calendar identifier</param>
    /// <param name="eventId">Event identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if successful, false otherwise</returns>
    Task<bool> DeleteEventAsync(string calendarId, string eventId, CancellationToken cancellationToken = default);
}
