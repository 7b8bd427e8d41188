using TorroZo.Common.Obelisk.Calendar;

namespace TorroZo.Services.Obelisk.CalDav;

/// <summary>
/// Service interface for CalDAV format parsing and generation
/// </summary>
public interface ICalDavFormatService
{
    /// <summary>
    /// Converts calendar and events to iCalendar format
    /// </summary>
    /// <param name="calendar">Calendar object</param>
    /// <param name="events">List of calendar events</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>iCalendar data</returns>
    Task<string> ConvertToICalendarAsync(Calendar calendar, List<CalendarEvent> events, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Converts a calendar event to iCalendar format
    /// </summary>
    /// <param name="calendarEvent">Calendar event</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>iCalendar event data</returns>
    Task<string> ConvertEventToICalendarAsync(CalendarEvent calendarEvent, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Parses iCalendar data into calendar events
    /// </summary>
    /// <param name="iCalendarData">iCalendar data</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of calendar events</returns>
    Task<List<CalendarEvent>> ParseICalendarEventsAsync(string iCalendarData, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Parses a single iCalendar event
    /// </summary>
    /// <param name="eventData">iCalendar event data</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Calendar event</returns>
    Task<CalendarEvent> ParseICalendarEventAsync(string eventData, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Validates iCalendar format
    /// </summary>
    /// <param name="iCalendarData">iCalendar data to validate</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Validation result</returns>
    Task<FormatValidationResult> ValidateICalendarAsync(string iCalendarData, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Generates ETag for calendar data
    /// </summary>
    /// <param name="calendar">Calendar object</param>
    /// <param name="events">List of events</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>ETag value</returns>
    Task<string> GenerateETagAsync(Calendar calendar, List<CalendarEvent> events, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Extracts timezone information from calendar data
    /// </summary>
    /// <param name="iCalendarData">iCalendar data</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of timezone information</returns>
    Task<List<string>> ExtractTimezonesAsync(string iCalendarData, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Expands recurring events to individual occurrences
    /// </summary>
    /// <param name="recurringEvent">Recurring event</param>
    /// <param name="startDate">Start date for expansion</param>
    /// <param name="endDate">End date for expansion</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>List of event occurrences</returns>
    Task<List<CalendarEvent>> ExpandRecurringEventAsync(CalendarEvent recurringEvent, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Generates free/busy information
    /// </summary>
    /// <param name="userId">User ID</param>
    /// <param name="startDate">Start date</param>
    /// <param name="endDate">End date</param>
    /// <param name="busyEvents">List of busy events</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Free/busy information</returns>
    Task<string> GenerateFreeBusyAsync(string userId, DateTime startDate, DateTime endDate, List<CalendarEvent> busyEvents, CancellationToken cancellationToken = default);
    
    /// <summary>
    /// Parses free/busy information
    /// </summary>
    /// <param name="freeBusyData">Free/busy data</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Free/busy information</returns>
    Task<FreeBusyInfo> ParseFreeBusyAsync(string freeBusyData, CancellationToken cancellationToken = default);
}
