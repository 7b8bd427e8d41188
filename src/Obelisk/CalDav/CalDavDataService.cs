/*
 * Provides per-user calendar and event storage for CalDAV, plus conversion between stored events
 * and iCalendar text. Methods that take a calendar or event id along with a userId resolve the
 * calendar through GetCalendarAsync. That method returns null both for a missing calendar and for
 * one owned by someone else, so updates, deletes, listings, event operations and export all share
 * that ownership gate. Failures are logged and turned into null, false, an empty list or an empty
 * string rather than thrown, so callers cannot tell a repository error from a not-found or
 * not-owned result. Export builds a VCALENDAR from a calendar and its events through
 * ConvertToICalEvent. Import runs a line parser over the raw text, keeps that text on the event,
 * and then goes through the ordinary create path.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Common.Obelisk.Calendar;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Data.Repositories.Obelisk.Calendar;

namespace TorroZo.Services.Obelisk.CalDav;

/// <summary>
/// Service for CalDAV data operations and iCalendar format conversion
/// </summary>
public class CalDavDataService
{
    private readonly CalendarRepository _calendarRepository;
    private readonly CalendarEventRepository _calendarEventRepository;
    private readonly CalDavOptions _options;
    private readonly ILogger<CalDavDataService> _logger;

    public CalDavDataService(
        CalendarRepository calendarRepository,
        CalendarEventRepository calendarEventRepository,
        IOptions<CalDavOptions> options,
        ILogger<CalDavDataService> logger)
    {
        _calendarRepository = calendarRepository;
        _calendarEventRepository = calendarEventRepository;
        _options = options.Value;
        _logger = logger;
    }

    /// <summary>
    /// Gets all calendars for a user
    /// </summary>
    public async Task<List<Common.Obelisk.Calendar.Calendar>> GetUserCalendarsAsync(string userId, CancellationToken cancellationToken = default)
    {
        // No ownership check is needed because the query is keyed by the user itself; a repository
        // failure returns an empty list, which looks the same as a user with no calendars.
        try
        {
            _logger.LogDebug("Getting calendars for user {UserId}", userId);
            return await _calendarRepository.GetByUserIdAsync(userId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get calendars for user {UserId}", userId);
            return [];
        }
    }

    /// <summary>
    /// Gets a specific calendar by ID
    /// </summary>
    public async Task<Common.Obelisk.Calendar.Calendar> GetCalendarAsync(string calendarId, string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Getting calendar {CalendarId} for user {UserId}", calendarId, userId);
            // Ownership is decided by comparing the stored UserId's string form with the userId
            // argument as an exact, case-sensitive string match.
            var calendar = await _calendarRepository.GetByIdAsync(calendarId, cancellationToken);

            // Verify user owns the calendar
            if (calendar != null && calendar.UserId.ToString() != userId)
            {
                _logger.LogWarning("User {UserId} attempted to access calendar {CalendarId} owned by {OwnerId}",
                    userId, calendarId, calendar.UserId);
                return null;
            }

            // Reaching here means the calendar is either owned by userId or was not found at all,
            // in which case this is null too.
            return calendar;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get calendar {CalendarId} for user {UserId}", calendarId, userId);
            return null;
        }
    }

    /// <summary>
    /// Creates a new calendar for a user
    /// </summary>
    public async Task<Common.Obelisk.Calendar.Calendar> CreateCalendarAsync(string userId, string name, string description = null, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Creating calendar {Name} for user {UserId}", name, userId);

            var calendar = new Common.Obelisk.Calendar.Calendar
            {
                UserId = new DbObjectId(userId),
                Name = name,
                Description = description,
                IsDefault = false, // First calendar will be set as default
                Color = "#0078D4", // Default blue color
                CreatedOnUtc = DateTime.UtcNow
            };

            // Check if this is the first calendar for the user
            var existingCalendars = await _calendarRepository.GetByUserIdAsync(userId, cancellationToken);
            // On an empty list Any is false, so a user's first calendar becomes the default; every
            // later one keeps IsDefault false.
            if (!existingCalendars.Any())
            {
                calendar.IsDefault = true;
            }

            // A false result from the repository yields null with an error log; an exception from
            // either repository call is caught below and also yields null.
            var success = await _calendarRepository.CreateAsync(calendar, cancellationToken);
            if (success)
            {
                _logger.LogInformation("Created calendar {CalendarId} for user {UserId}", calendar.Id, userId);
                return calendar;
            }

            _logger.LogError("Failed to create calendar {Name} for user {UserId}", name, userId);
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create calendar {Name} for user {UserId}", name, userId);
            return null;
        }
    }

    /// <summary>
    /// Updates an existing calendar
    /// </summary>
    public async Task<bool> UpdateCalendarAsync(string calendarId, string userId, Common.Obelisk.Calendar.Calendar updatedCalendar, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Updating calendar {CalendarId} for user {UserId}", calendarId, userId);

            // Verify user owns the calendar
            var existingCalendar = await GetCalendarAsync(calendarId, userId, cancellationToken);
            // Null covers both a missing calendar and one owned by another user, so both return
            // false.
            if (existingCalendar == null)
            {
                return false;
            }

            // Update fields
            existingCalendar.Name = updatedCalendar.Name;
            // Each listed field is replaced wholesale, so a null in updatedCalendar clears the
            // stored value; Id, UserId, IsDefault and CreatedOnUtc are not copied, so owner and
            // default status cannot change through this method.
            existingCalendar.Description = updatedCalendar.Description;
            existingCalendar.Color = updatedCalendar.Color;
            existingCalendar.IsPublic = updatedCalendar.IsPublic;
            existingCalendar.IsReadOnly = updatedCalendar.IsReadOnly;
            existingCalendar.TimeZone = updatedCalendar.TimeZone;
            existingCalendar.Language = updatedCalendar.Language;
            existingCalendar.Settings = updatedCalendar.Settings;
            existingCalendar.ModifiedOnUtc = DateTime.UtcNow;

            var success = await _calendarRepository.UpdateAsync(existingCalendar, cancellationToken);
            if (success)
            {
                _logger.LogInformation("Updated calendar {CalendarId} for user {UserId}", calendarId, userId);
            }
            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update calendar {CalendarId} for user {UserId}", calendarId, userId);
            return false;
        }
    }

    /// <summary>
    /// Deletes a calendar and all its events
    /// </summary>
    public async Task<bool> DeleteCalendarAsync(string calendarId, string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Deleting calendar {CalendarId} for user {UserId}", calendarId, userId);

            // Verify user owns the calendar
            var calendar = await GetCalendarAsync(calendarId, userId, cancellationToken);
            if (calendar == null)
            {
                return false;
            }

            // Prevent deletion of default calendar if it's the only one
            if (calendar.IsDefault)
            {
                // This guard runs only for the default calendar: a count of 1 means it is the
                // user's only calendar and the delete is refused; with two or more it proceeds.
                var userCalendars = await _calendarRepository.GetByUserIdAsync(userId, cancellationToken);
                if (userCalendars.Count == 1)
                {
                    _logger.LogWarning("Cannot delete the only calendar for user {UserId}", userId);
                    return false;
                }
            }

            // Events are removed one at a time before the calendar itself, and the result of each
            // event delete is not checked.
            foreach (var calendarEvent in await _calendarEventRepository.GetByCalendarIdAsync(calendarId, cancellationToken))
                await _calendarEventRepository.DeleteAsync(calendarEvent.Id.ToString(), cancellationToken);

            var success = await _calendarRepository.DeleteAsync(calendarId, cancellationToken);
            if (success)
            {
                _logger.LogInformation("Deleted calendar {CalendarId} for user {UserId}", calendarId, userId);
            }
            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete calendar {CalendarId} for user {UserId}", calendarId, userId);
            return false;
        }
    }

    /// <summary>
    /// Gets all events for a calendar
    /// </summary>
    public async Task<List<CalendarEvent>> GetCalendarEventsAsync(string calendarId, string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Getting events for calendar {CalendarId}", calendarId);

            // Verify user owns the calendar
            var calendar = await GetCalendarAsync(calendarId, userId, cancellationToken);
            if (calendar == null)
            {
                // A calendar that is missing or not owned gives the same empty list as a calendar
                // with no events.
                return new List<CalendarEvent>();
            }

            return await _calendarEventRepository.GetByCalendarIdAsync(calendarId, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get events for calendar {CalendarId}", calendarId);
            return new List<CalendarEvent>();
        }
    }

    /// <summary>
    /// Gets events for a calendar within a date range
    /// </summary>
    public async Task<List<CalendarEvent>> GetCalendarEventsInRangeAsync(string calendarId, string userId, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Getting events for calendar {CalendarId} from {StartDate} to {EndDate}", calendarId, startDate, endDate);

            // Verify user owns the calendar
            var calendar = await GetCalendarAsync(calendarId, userId, cancellationToken);
            if (calendar == null)
            {
                return new List<CalendarEvent>();
            }

            // Which events count as inside the range, such as overlap versus full containment, is
            // decided by the repository query.
            return await _calendarEventRepository.GetByCalendarIdAndDateRangeAsync(calendarId, startDate, endDate, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get events for calendar {CalendarId} in date range", calendarId);
            return new List<CalendarEvent>();
        }
    }

    /// <summary>
    /// Gets a specific event by ID
    /// </summary>
    public async Task<CalendarEvent> GetCalendarEventAsync(string eventId, string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Getting event {EventId}", eventId);
            // The event is loaded first because its CalendarId is needed to find the calendar
            // whose owner is checked.
            var calendarEvent = await _calendarEventRepository.GetByIdAsync(eventId, cancellationToken);

            if (calendarEvent == null)
            {
                return null;
            }

            // Verify user owns the calendar containing this event
            var calendar = await GetCalendarAsync(calendarEvent.CalendarId.ToString(), userId, cancellationToken);
            if (calendar == null)
            {
                // A missing event and an event in someone else's calendar both return null, so
                // update and delete treat them the same.
                _logger.LogWarning("User {UserId} attempted to access event {EventId} in calendar they don't own", userId, eventId);
                return null;
            }

            return calendarEvent;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get event {EventId}", eventId);
            return null;
        }
    }

    /// <summary>
    /// Creates a new calendar event
    /// </summary>
    public async Task<CalendarEvent> CreateCalendarEventAsync(string calendarId, string userId, CalendarEvent calendarEvent, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Creating event {Title} in calendar {CalendarId}", calendarEvent.Title, calendarId);

            // Verify user owns the calendar
            var calendar = await GetCalendarAsync(calendarId, userId, cancellationToken);
            if (calendar == null)
            {
                return null;
            }

            // CalendarId is overwritten from the argument, so an incoming event cannot place
            // itself in a different calendar from the one whose ownership was checked.
            calendarEvent.CalendarId = new DbObjectId(calendarId);
            var success = await _calendarEventRepository.CreateAsync(calendarEvent, cancellationToken);
            if (success)
            {
                _logger.LogInformation("Created event {EventId} in calendar {CalendarId}", calendarEvent.Id, calendarId);
                return calendarEvent;
            }

            // A false result from the repository returns null without an error log, unlike the
            // exception path below.
            return null;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create event in calendar {CalendarId}", calendarId);
            return null;
        }
    }

    /// <summary>
    /// Updates an existing calendar event
    /// </summary>
    public async Task<bool> UpdateCalendarEventAsync(string eventId, string userId, CalendarEvent updatedEvent, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Updating event {EventId}", eventId);

            // Verify user owns the calendar containing this event
            var existingEvent = await GetCalendarEventAsync(eventId, userId, cancellationToken);
            // GetCalendarEventAsync has already done the ownership check through the event's
            // calendar.
            if (existingEvent == null)
            {
                return false;
            }

            // Update fields
            existingEvent.Title = updatedEvent.Title;
            // All listed fields are replaced from updatedEvent, nulls included; Uid, CalendarId
            // and CreatedOnUtc are not copied, so an update cannot move an event to another
            // calendar or change its identity.
            existingEvent.Description = updatedEvent.Description;
            existingEvent.Location = updatedEvent.Location;
            existingEvent.Organizer = updatedEvent.Organizer;
            existingEvent.StartDate = updatedEvent.StartDate;
            existingEvent.EndDate = updatedEvent.EndDate;
            existingEvent.IsAllDay = updatedEvent.IsAllDay;
            existingEvent.RecurrenceRule = updatedEvent.RecurrenceRule;
            existingEvent.RecurrenceEndDate = updatedEvent.RecurrenceEndDate;
            existingEvent.RecurrenceExceptions = updatedEvent.RecurrenceExceptions;
            existingEvent.Status = updatedEvent.Status;
            existingEvent.Visibility = updatedEvent.Visibility;
            existingEvent.Transparency = updatedEvent.Transparency;
            existingEvent.Priority = updatedEvent.Priority;
            existingEvent.Categories = updatedEvent.Categories;
            existingEvent.Resources = updatedEvent.Resources;
            existingEvent.Attendees = updatedEvent.Attendees;
            existingEvent.Alarms = updatedEvent.Alarms;
            existingEvent.Attachments = updatedEvent.Attachments;
            existingEvent.IcalData = updatedEvent.IcalData;
            existingEvent.TimeZone = updatedEvent.TimeZone;
            existingEvent.Language = updatedEvent.Language;
            // The chained assignment gives ModifiedOnUtc and LastModified the same instant.
            existingEvent.ModifiedOnUtc = existingEvent.LastModified = DateTime.UtcNow;

            var success = await _calendarEventRepository.UpdateAsync(existingEvent, cancellationToken);
            if (success)
            {
                _logger.LogInformation("Updated event {EventId}", eventId);
            }
            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update event {EventId}", eventId);
            return false;
        }
    }

    /// <summary>
    /// Deletes a calendar event
    /// </summary>
    public async Task<bool> DeleteCalendarEventAsync(string eventId, string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Deleting event {EventId}", eventId);

            // Verify user owns the calendar containing this event
            var calendarEvent = await GetCalendarEventAsync(eventId, userId, cancellationToken);
            if (calendarEvent == null)
            {
                return false;
            }

            // Deletes by the eventId argument; the fetched event is used only to gate on
            // ownership.
            var success = await _calendarEventRepository.DeleteAsync(eventId, cancellationToken);
            if (success)
            {
                _logger.LogInformation("Deleted event {EventId}", eventId);
            }
            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to delete event {EventId}", eventId);
            return false;
        }
    }

    /// <summary>
    /// Converts calendar and events to iCalendar format for CalDAV responses
    /// </summary>
    public async Task<string> GetCalendarAsICalendarAsync(string calendarId, string userId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Getting calendar {CalendarId} as iCalendar format", calendarId);

            // Null means missing or not owned; both give an empty string, the same as a failure.
            var calendar = await GetCalendarAsync(calendarId, userId, cancellationToken);
            if (calendar == null)
            {
                return string.Empty;
            }

            // GetCalendarEventsAsync repeats the ownership check and returns an empty list on its
            // own errors, so an event lookup failure still yields a VCALENDAR, just with no
            // events.
            var events = await GetCalendarEventsAsync(calendarId, userId, cancellationToken);

            var icalBuilder = new StringBuilder();
            icalBuilder.AppendLine("BEGIN:VCALENDAR");
            icalBuilder.AppendLine("VERSION:2.0");
            icalBuilder.AppendLine("PRODID:-//TorroZo Mail Server//CalDAV//EN");
            icalBuilder.AppendLine("CALSCALE:GREGORIAN");
            // The name goes through EscapeText, which calls Replace on it; a null name throws, and
            // the catch below turns the whole export into an empty string.
            icalBuilder.AppendLine($"X-WR-CALNAME:{EscapeText(calendar.Name)}");

            if (!string.IsNullOrEmpty(calendar.Description))
            {
                icalBuilder.AppendLine($"X-WR-CALDESC:{EscapeText(calendar.Description)}");
            }

            // Add events
            foreach (var calendarEvent in events)
            {
                // Each event block already ends with a line break from its own AppendLine calls,
                // so Append is enough to keep lines separate.
                var eventIcal = ConvertToICalEvent(calendarEvent);
                icalBuilder.Append(eventIcal);
            }

            icalBuilder.AppendLine("END:VCALENDAR");
            return icalBuilder.ToString();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get calendar {CalendarId} as iCalendar", calendarId);
            return string.Empty;
        }
    }

    /// <summary>
    /// Creates an event from iCalendar data
    /// </summary>
    public async Task<CalendarEvent> CreateEventFromICalendarAsync(string calendarId, string userId, string iCalendarData, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Creating event from iCalendar data in calendar {CalendarId}", calendarId);

            // Parse iCalendar data (simplified implementation)
            var calendarEvent = ConvertFromICalEvent(iCalendarData, calendarId);
            // The raw text is kept unchanged next to the parsed fields, so properties the parser
            // ignores are still stored.
            calendarEvent.IcalData = iCalendarData;

            // Ownership is checked only here, after parsing, and CalendarId is set again inside
            // CreateCalendarEventAsync; a null iCalendarData throws in the parser and yields null.
            return await CreateCalendarEventAsync(calendarId, userId, calendarEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to create event from iCalendar data in calendar {CalendarId}", calendarId);
            return null;
        }
    }


    /// <summary>
    /// Converts iCalendar event data to CalendarEvent
    /// </summary>
    private CalendarEvent ConvertFromICalEvent(string iCalendarData, string calendarId)
    {
        // Fields not found in the text keep their defaults, so an input with no SUMMARY or DTSTART
        // still produces an event.
        var calendarEvent = new CalendarEvent
        {
            CalendarId = new DbObjectId(calendarId),
            CreatedOnUtc = DateTime.UtcNow
        };

        // Simple line-based parsing of the supported properties: folded lines joined, properties of components inside the
        // VEVENT (VALARM) skipped, each name split from its parameters at ';'
        var lines = iCalendarData.Replace("\r\n", "\n").Replace("\n ", "").Replace("\n\t", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        // The stack tracks nested BEGIN/END components. For VCALENDAR > VEVENT > VALARM, a
        // DESCRIPTION inside VALARM is skipped because VALARM is on top, and after END:VALARM the
        // top is VEVENT again.
        var components = new Stack<string>();

        foreach (var property in lines)
        {
            // Only the first ':' separates the name and its parameters from the value, so colons
            // inside the value, such as in a time, stay in the value.
            var nameEnd = property.IndexOf(':');
            // For "DTSTART;TZID=Europe/Berlin:20240105T090000", parameters becomes ["DTSTART",
            // "TZID=Europe/Berlin"] and line becomes "DTSTART:20240105T090000". Only the name is
            // upper-cased, so "summary:Hi" matches SUMMARY while the value keeps its case.
            var parameters = nameEnd < 0 ? [] : property[..nameEnd].Split(';');
            var line = nameEnd < 0 ? property : parameters[0].ToUpperInvariant() + property[nameEnd..];
            // The first TZID parameter after the name is taken case-insensitively; [5..] drops the
            // "TZID=" prefix, leaving "Europe/Berlin" in the example above. The value is null when
            // no TZID is present.
            var timeZoneId = parameters.Skip(1).FirstOrDefault(p => p.StartsWith("TZID=", StringComparison.OrdinalIgnoreCase))?[5..];
            // TryPop makes a stray END on an empty stack a no-op instead of an error.
            if (line.StartsWith("BEGIN:")) components.Push(line[6..].Trim());
            else if (line.StartsWith("END:")) components.TryPop(out _);
            // Properties are read only while VEVENT is the innermost component, or when no BEGIN
            // has been seen at all and the stack is empty. Text without any BEGIN lines is
            // therefore parsed as if it were one event.
            if (components.TryPeek(out var component) && component != "VEVENT") continue;

            // Each match assigns directly, so if the text holds several VEVENTs, or repeats a
            // property, the last value read wins.
            if (line.StartsWith("SUMMARY:"))
            {
                // Each slice offset is the length of the matched prefix ("SUMMARY:" is 8
                // characters), leaving only the value.
                calendarEvent.Title = UnescapeText(line[8..].Trim());
            }
            else if (line.StartsWith("DESCRIPTION:"))
            {
                calendarEvent.Description = UnescapeText(line[12..].Trim());
            }
            else if (line.StartsWith("LOCATION:"))
            {
                calendarEvent.Location = UnescapeText(line[9..].Trim());
            }
            else if (line.StartsWith("UID:"))
            {
                // UID is taken as written, trimmed but not unescaped.
                calendarEvent.Uid = line[4..].Trim();
            }
            else if (line.StartsWith("DTSTART:"))
            {
                // An unparseable date leaves StartDate at its default and does not abort the
                // parse.
                if (TryParseICalDate(line[8..].Trim(), out var startDate, timeZoneId))
                {
                    calendarEvent.StartDate = startDate;
                }
            }
            else if (line.StartsWith("DTEND:"))
            {
                if (TryParseICalDate(line[6..].Trim(), out var endDate, timeZoneId))
                {
                    calendarEvent.EndDate = endDate;
                }
            }
        }

        return calendarEvent;
    }

    /// <summary>
    /// Parses an iCalendar UTC date-time value, or a local one in its TZID (floating or unknown zone: taken as UTC),
    /// falling back to general date parsing
    /// </summary>
    private static bool TryParseICalDate(string value, out DateTime result, string timeZoneId = null)
    {
        // This matches the floating form with no trailing Z; DateTimeStyles.None leaves the Kind
        // unspecified until the next step sets it.
        if (DateTime.TryParseExact(value, "yyyyMMdd'T'HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.None, out result))
        {
            // "20240105T090000" with a TZID the system knows is converted from that zone to UTC.
            // With no TZID, or one that TryFindSystemTimeZoneById cannot resolve, the same clock
            // time is simply labelled UTC.
            result = timeZoneId != null && TimeZoneInfo.TryFindSystemTimeZoneById(timeZoneId, out var zone)
                ? TimeZoneInfo.ConvertTimeToUtc(result, zone) : DateTime.SpecifyKind(result, DateTimeKind.Utc);
            return true;
        }

        // "20240105T090000Z" parses to 2024-01-05 09:00 with Kind Utc. Anything else falls back to
        // DateTime.TryParse with the current culture, and a failure there returns false.
        return DateTime.TryParseExact(value, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result)
               || DateTime.TryParse(value, out result);
    }

    /// <summary>
    /// Escapes / unescapes an iCalendar TEXT value (backslash, ';', ',', newline)
    /// </summary>
    private static string EscapeText(string value) =>
        value.Replace("\\", "\\\\").Replace(";", "\\;").Replace(",", "\\,").Replace("\r\n", "\\n").Replace("\n", "\\n");

    /// <summary>
    /// Reverses EscapeText in one left-to-right regex pass. "a\,b\nc" becomes "a,b", a newline,
    /// then "c". An escaped backslash followed by n yields a backslash and "n", not a newline,
    /// because the regex consumes the backslash pair first. Backslashes before any other character
    /// are left as they are.
    /// </summary>
    private static string UnescapeText(string value) =>
        Regex.Replace(value, @"\\([\\;,nN])", m => m.Groups[1].Value is "n" or "N" ? "\n" : m.Groups[1].Value);

    /// <summary>
    /// Converts CalendarEvent to iCalendar event format
    /// </summary>
    private string ConvertToICalEvent(CalendarEvent calEvent)
    {
        // Builds one VEVENT block that GetCalendarAsICalendarAsync appends inside its VCALENDAR.
        var icalBuilder = new StringBuilder();
        icalBuilder.AppendLine("BEGIN:VEVENT");
        // Uses the Uid received from the client when there is one, otherwise the event's database
        // Id, so the same event keeps the same UID on every export.
        icalBuilder.AppendLine($"UID:{calEvent.Uid ?? calEvent.Id.ToString()}");
        // DTSTAMP is the time of export, so it changes on every call even when the event has not
        // changed.
        icalBuilder.AppendLine($"DTSTAMP:{DateTime.UtcNow:yyyyMMddTHHmmssZ}");
        // Title goes through EscapeText like the other text values; a null Title throws there and
        // the whole export becomes an empty string.
        icalBuilder.AppendLine($"SUMMARY:{EscapeText(calEvent.Title)}");

        if (!string.IsNullOrEmpty(calEvent.Description))
        {
            icalBuilder.AppendLine($"DESCRIPTION:{EscapeText(calEvent.Description)}");
        }

        if (!string.IsNullOrEmpty(calEvent.Location))
        {
            icalBuilder.AppendLine($"LOCATION:{EscapeText(calEvent.Location)}");
        }

        // T and Z are literal characters in this format, so the stored date is written as it
        // stands with a Z suffix, the UTC form that TryParseICalDate reads back.
        icalBuilder.AppendLine($"DTSTART:{calEvent.StartDate:yyyyMMddTHHmmssZ}");
        icalBuilder.AppendLine($"DTEND:{calEvent.EndDate:yyyyMMddTHHmmssZ}");
        icalBuilder.AppendLine($"CREATED:{calEvent.CreatedOnUtc:yyyyMMddTHHmmssZ}");
        // An event that has never been modified reports its creation time as LAST-MODIFIED.
        icalBuilder.AppendLine($"LAST-MODIFIED:{(calEvent.ModifiedOnUtc ?? calEvent.CreatedOnUtc):yyyyMMddTHHmmssZ}");

        if (!string.IsNullOrEmpty(calEvent.Organizer))
        {
            // The stored organizer is written after a mailto: prefix, so it is expected to hold a
            // bare address.
            icalBuilder.AppendLine($"ORGANIZER:mailto:{calEvent.Organizer}");
        }

        if (!string.IsNullOrEmpty(calEvent.Categories))
        {
            // Categories is written as stored, without EscapeText, so any commas in it pass
            // through unchanged.
            icalBuilder.AppendLine($"CATEGORIES:{calEvent.Categories}");
        }

        icalBuilder.AppendLine("END:VEVENT");
        return icalBuilder.ToString();
    }

    /// <summary>
    /// Converts string status to EventStatus enum
    /// </summary>
    private EventStatus ConvertEventStatus(string status)
    {
        return status?.ToUpperInvariant() switch
        {
            "TENTATIVE" => EventStatus.Tentative,
            "CONFIRMED" => EventStatus.Confirmed,
            "CANCELLED" => EventStatus.Cancelled,
            _ => EventStatus.Confirmed
        };
    }
}
