/*
 * Manages calendars and events for a CalDAV backend in two ways. Methods keyed by numeric ids work
 * directly on CalendarRepository and CalendarEventRepository. Methods keyed by path resolve a
 * CalDAV URL through CalDavWebDavService, then use CalDavDataService for storage and
 * ICalDavFormatService to parse and produce iCalendar text. The lookup, update and delete methods
 * catch failures, log them, and return an empty list, null or false, while the two id-based create
 * methods log and rethrow. Free/busy and slot checks share one helper that collects a user's
 * events in a window and expands recurring ones into occurrences.
 */
using TorroZo.Common.Global;
using TorroZo.Common.Obelisk.Calendar;
using TorroZo.Common.Obelisk.Configuration;
using TorroZo.Data.Repositories.Obelisk.Calendar;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace TorroZo.Services.Obelisk.CalDav;

/// <summary>
/// The base class gets the same OeCore that the two repositories below are built from, so the base
/// and both repositories work against one core.
/// </summary>
public class CalDavService : DataRepository, ICalDavService
{
    private readonly CalDavOptions _options;
    private readonly ILogger<CalDavService> _logger;
    /// <summary>
    /// Used only by the calendar-level methods; event storage on the id-based path goes through
    /// _eventRepository.
    /// </summary>
    private readonly CalendarRepository _calendarRepository;
    private readonly CalendarEventRepository _eventRepository;
    /// <summary>
    /// Storage for the path-based members, which also hand it to
    /// CalDavWebDavService.ResolvePathAsync to turn a path into a calendar, an event and a user.
    /// </summary>
    private readonly CalDavDataService _dataService;
    /// <summary>
    /// Turns events into iCalendar text and back, and expands recurrence rules when free/busy and
    /// slot checks collect events.
    /// </summary>
    private readonly ICalDavFormatService _formatService;

    public CalDavService(OeCore oeCore, IOptions<CalDavOptions> options, ILogger<CalDavService> logger,
        CalDavDataService dataService, ICalDavFormatService formatService) : base(oeCore)
    {
        _options = options.Value;
        _logger = logger;
        // The repositories are built here from oeCore instead of being injected, so each service
        // instance owns its own pair.
        _calendarRepository = new CalendarRepository(oeCore);
        _eventRepository = new CalendarEventRepository(oeCore);
        _dataService = dataService;
        _formatService = formatService;
    }

    /// <summary>
    /// Numeric ids become strings at the repository boundary. A failure is logged and returns an
    /// empty list, so callers cannot tell a failure apart from a user with no calendars.
    /// </summary>
    public async Task<List<Calendar>> GetCalendarsAsync(long userId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Getting calendars for user {UserId}", userId);
            var calendars = await _calendarRepository.GetByUserIdAsync(userId.ToString(), cancellationToken);
            return calendars;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get calendars for user {UserId}", userId);
            return [];
        }
    }

    /// <summary>
    /// Returns null both when no calendar has the id and when the lookup throws.
    /// </summary>
    public async Task<Calendar?> GetCalendarAsync(long calendarId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Getting calendar {CalendarId}", calendarId);
            return await _calendarRepository.GetByIdAsync(calendarId.ToString(), cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get calendar {CalendarId}", calendarId); return null;
        }
    }

    /// <summary>
    /// Unlike the lookups, a failed create reaches the caller. A false result from the repository
    /// becomes an InvalidOperationException, which the catch below logs a second time, with the
    /// exception attached, before rethrowing.
    /// </summary>
    public async Task<Calendar> CreateCalendarAsync(long userId, string name, string description = "",
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Creating calendar {Name} for user {UserId}", name, userId);

            // Everything except name and description is a fixed default: blue color, UTC, en-US,
            // not default, not public, writable. The Id is set before the insert so the returned
            // object and the success log carry it.
            var calendar = new Calendar
            {
                Id = new DbObjectId(),
                UserId = new DbObjectId(userId.ToString()),
                Name = name,
                Description = description,
                Color = "#2196F3",
                IsDefault = false,
                IsPublic = false,
                IsReadOnly = false,
                TimeZone = "UTC",
                Language = "en-US",
                CreatedOnUtc = DateTime.UtcNow,
                ModifiedOnUtc = DateTime.UtcNow
            };

            var success = await _calendarRepository.CreateAsync(calendar, cancellationToken);

            if (success)
            {
                _logger.LogInformation("Successfully created calendar {CalendarId} for user {UserId}",
                    calendar.Id, userId);
                return calendar;
            }
            else
            {
                _logger.LogError("Failed to create calendar {Name} for user {UserId}", name, userId);
                throw new InvalidOperationException($"Failed to create calendar {name}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating calendar {Name} for user {UserId}", name, userId);
            throw;
        }
    }

    /// <summary>
    /// Changes the caller's object: its Id is replaced by calendarId and ModifiedOnUtc is stamped,
    /// so the route id wins over any Id in the body.
    /// </summary>
    public async Task<bool> UpdateCalendarAsync(long calendarId, Calendar calendar,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Updating calendar {CalendarId}", calendarId);

            calendar.Id = new DbObjectId(calendarId.ToString());
            calendar.ModifiedOnUtc = DateTime.UtcNow;

            var success = await _calendarRepository.UpdateAsync(calendar, cancellationToken);

            if (success)
            {
                _logger.LogDebug("Successfully updated calendar {CalendarId}", calendarId);
            }
            else
            {
                // A false result from the repository is logged as "no changes" rather than as an
                // error, and false is returned just as it is for an exception.
                _logger.LogWarning("No changes made to calendar {CalendarId}", calendarId);
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update calendar {CalendarId}", calendarId);
            return false;
        }
    }

    /// <summary>
    /// Returns false in three cases: the calendar is missing, the calendar delete reports failure,
    /// or any step throws.
    /// </summary>
    public async Task<bool> DeleteCalendarAsync(long calendarId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Deleting calendar {CalendarId}", calendarId);

            // Check if calendar exists
            var existingCalendar = await _calendarRepository.GetByIdAsync(calendarId.ToString(), cancellationToken);
            if (existingCalendar == null)
            {
                _logger.LogWarning("Calendar {CalendarId} not found for deletion", calendarId);
                return false;
            }

            // First, delete all events in this calendar
            var events = await _eventRepository.GetByCalendarIdAsync(calendarId.ToString(), cancellationToken);
            // Events are deleted one call at a time before the calendar, and each call's result is
            // not checked. If an exception occurs partway, the events already deleted stay deleted
            // and the method returns false.
            foreach (var evt in events)
            {
                await _eventRepository.DeleteAsync(evt.Id.ToString(), cancellationToken);
            }

            // Then delete the calendar
            var success = await _calendarRepository.DeleteAsync(calendarId.ToString(), cancellationToken);

            if (success)
            {
                // The count logged is the number of events fetched, not the number whose delete
                // succeeded.
                _logger.LogInformation("Successfully deleted calendar {CalendarId} and {EventCount} events", calendarId,
                    events.Count);
            }
            else
            {
                _logger.LogError("Failed to delete calendar {CalendarId}", calendarId);
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting calendar {CalendarId}", calendarId);
            return false;
        }
    }

    public async Task<bool> ShareCalendarAsync(long calendarId, string userEmail, CalendarPermission permission,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stub: Sharing calendar {CalendarId} with {UserEmail}", calendarId, userEmail);
        await Task.Delay(1, cancellationToken);
        return true;
    }

    public async Task<bool> UnshareCalendarAsync(long calendarId, string userEmail, CancellationToken cancellationToken = default)
    {
        _logger.LogInformation("Stub: Unsharing calendar {CalendarId} with {UserEmail}", calendarId, userEmail);
        await Task.Delay(1, cancellationToken);
        return true;
    }

    /// <summary>
    /// A date range is used only when both bounds are given. With only startDate or only endDate,
    /// every event in the calendar is returned.
    /// </summary>
    public async Task<List<CalendarEvent>> GetEventsAsync(long calendarId, DateTime? startDate = null, DateTime? endDate = null, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Getting events for calendar {CalendarId}, startDate: {StartDate}, endDate: {EndDate}",
                calendarId, startDate, endDate);

            if (startDate.HasValue && endDate.HasValue)
            {
                return await _eventRepository.GetByCalendarIdAndDateRangeAsync(
                    calendarId.ToString(), startDate.Value, endDate.Value, cancellationToken);
            }
            else
            {
                return await _eventRepository.GetByCalendarIdAsync(calendarId.ToString(), cancellationToken);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get events for calendar {CalendarId}", calendarId);
            return [];
        }
    }

    public async Task<CalendarEvent?> GetEventAsync(long eventId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogDebug("Getting event {EventId}", eventId);
            return await _eventRepository.GetByIdAsync(eventId.ToString(), cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get event {EventId}", eventId); return null;
        }
    }

    /// <summary>
    /// Changes the caller's event. Any incoming Id is replaced, and the three timestamps get
    /// consecutive DateTime.UtcNow readings. A false insert result is turned into an exception and
    /// rethrown, as in CreateCalendarAsync.
    /// </summary>
    public async Task<CalendarEvent> CreateEventAsync(long calendarId, CalendarEvent calendarEvent,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Creating event '{Title}' in calendar {CalendarId}",
                calendarEvent.Title, calendarId);

            calendarEvent.Id = new DbObjectId();
            calendarEvent.CalendarId = new DbObjectId(calendarId.ToString());
            calendarEvent.CreatedOnUtc = DateTime.UtcNow;
            calendarEvent.ModifiedOnUtc = DateTime.UtcNow;
            calendarEvent.LastModified = DateTime.UtcNow;
            
            // A Uid the client supplied, for example one from an imported VEVENT, is kept. A fresh
            // GUID is used only when the Uid is null or empty.
            if (string.IsNullOrEmpty(calendarEvent.Uid))
            {
                calendarEvent.Uid = Guid.NewGuid().ToString();
            }

            var success = await _eventRepository.CreateAsync(calendarEvent, cancellationToken);

            if (success)
            {
                _logger.LogInformation("Successfully created event {EventId} in calendar {CalendarId}",
                    calendarEvent.Id, calendarId);
                return calendarEvent;
            }
            else
            {
                _logger.LogError("Failed to create event '{Title}' in calendar {CalendarId}",
                    calendarEvent.Title, calendarId);
                throw new InvalidOperationException($"Failed to create event {calendarEvent.Title}");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error creating event '{Title}' in calendar {CalendarId}",
                calendarEvent.Title, calendarId);
            throw;
        }
    }

    /// <summary>
    /// Like UpdateCalendarAsync, the route id overwrites calendarEvent.Id. LastModified is stamped
    /// alongside ModifiedOnUtc.
    /// </summary>
    public async Task<bool> UpdateEventAsync(long eventId, CalendarEvent calendarEvent,
        CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Updating event {EventId}", eventId);

            calendarEvent.Id = new DbObjectId(eventId.ToString());
            calendarEvent.ModifiedOnUtc = DateTime.UtcNow;
            calendarEvent.LastModified = DateTime.UtcNow;

            var success = await _eventRepository.UpdateAsync(calendarEvent, cancellationToken);

            if (success)
            {
                _logger.LogDebug("Successfully updated event {EventId}", eventId);
            }
            else
            {
                _logger.LogWarning("No changes made to event {EventId}", eventId);
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to update event {EventId}", eventId);
            return false;
        }
    }

    public async Task<bool> DeleteEventAsync(long eventId, CancellationToken cancellationToken = default)
    {
        try
        {
            _logger.LogInformation("Deleting event {EventId}", eventId);

            // The existence check lets a missing event log a warning instead of an error. Both a
            // missing event and a failed delete return false.
            var exists = await _eventRepository.ExistsAsync(eventId.ToString(), cancellationToken);
            if (!exists)
            {
                _logger.LogWarning("Event {EventId} not found for deletion", eventId);
                return false;
            }

            var success = await _eventRepository.DeleteAsync(eventId.ToString(), cancellationToken);

            if (success)
            {
                _logger.LogInformation("Successfully deleted event {EventId}", eventId);
            }
            else
            {
                _logger.LogError("Failed to delete event {EventId}", eventId);
            }

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error deleting event {EventId}", eventId);
            return false;
        }
    }

    /// <summary>
    /// Only CalendarId and the two timestamps change, so the moved event keeps its Id and Uid. This
    /// method does not check that the target calendar exists.
    /// </summary>
    public async Task<bool> MoveEventAsync(long eventId, long targetCalendarId,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var evt = await _eventRepository.GetByIdAsync(eventId.ToString(), cancellationToken);
            if (evt == null) return false;

            evt.CalendarId = new DbObjectId(targetCalendarId.ToString());
            // The chained assignment gives ModifiedOnUtc and LastModified the same instant.
            evt.ModifiedOnUtc = evt.LastModified = DateTime.UtcNow;
            var success = await _eventRepository.UpdateAsync(evt, cancellationToken);

            return success;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to move event {EventId} to calendar {TargetCalendarId}", eventId, targetCalendarId);
            return false;
        }
    }

    /// <summary>
    /// Returns false when the source event is missing, when the insert reports false, or when
    /// anything throws.
    /// </summary>
    public async Task<bool> CopyEventAsync(long eventId, long targetCalendarId, CancellationToken cancellationToken = default)
    {
        try
        {
            var sourceEvent = await _eventRepository.GetByIdAsync(eventId.ToString(), cancellationToken);
            if (sourceEvent == null) return false;

            // Create a copy of the event
            var copiedEvent = new CalendarEvent
            {
                Id = new DbObjectId(),
                CalendarId = new DbObjectId(targetCalendarId.ToString()),
                Uid = Guid.NewGuid().ToString(),
                Title = sourceEvent.Title,
                Description = sourceEvent.Description,
                Location = sourceEvent.Location,
                StartDate = sourceEvent.StartDate,
                EndDate = sourceEvent.EndDate,
                IsAllDay = sourceEvent.IsAllDay,
                Organizer = sourceEvent.Organizer,
                CreatedOnUtc = DateTime.UtcNow,
                ModifiedOnUtc = DateTime.UtcNow
            };

            return await _eventRepository.CreateAsync(copiedEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to copy event {EventId} to calendar {TargetCalendarId}", eventId, targetCalendarId);
            return false;
        }
    }

    /// <summary>
    /// The whole calendar is loaded and filtered in memory rather than by the repository.
    /// </summary>
    public async Task<List<CalendarEvent>> SearchEventsAsync(long calendarId, string searchQuery, CancellationToken cancellationToken = default)
    {
        try
        {
            var events = await _eventRepository.GetByCalendarIdAsync(calendarId.ToString(), cancellationToken);
            
            // A null, empty or whitespace-only query returns every event unfiltered.
            if (string.IsNullOrWhiteSpace(searchQuery))
                return events;

            // Case-insensitive substring match on Title, Description or Location. Null fields
            // count as no match through "?. == true". For example, "room" matches a Location of
            // "Board Room".
            var filteredEvents = events.Where(e =>
                e.Title?.Contains(searchQuery, StringComparison.OrdinalIgnoreCase) == true ||
                e.Description?.Contains(searchQuery, StringComparison.OrdinalIgnoreCase) == true ||
                e.Location?.Contains(searchQuery, StringComparison.OrdinalIgnoreCase) == true
            ).ToList();

            return filteredEvents;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to search events in calendar {CalendarId}", calendarId);
            return [];
        }
    }

    public async Task<List<CalendarEvent>> GetEventsByCategoryAsync(long calendarId, string category, CancellationToken cancellationToken = default)
    {
        try
        {
            var events = await _eventRepository.GetByCalendarIdAsync(calendarId.ToString(), cancellationToken);
            // Categories is read as a comma-separated list with each entry trimmed, and the
            // comparison is exact and case-sensitive. For example, "Work, Travel" splits into
            // "Work" and "Travel", so "Travel" matches but "travel" or "Trav" do not.
            return events.Where(e => e.Categories?.Split(',', StringSplitOptions.TrimEntries).Contains(category) == true).ToList();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get events by category {Category} in calendar {CalendarId}", category, calendarId);
            return [];
        }
    }

    public async Task<List<CalendarEvent>> GetEventsByAttendeeAsync(long calendarId, string attendeeEmail, CancellationToken cancellationToken = default)
    {
        return [];
    }

    public async Task<List<CalendarEvent>> GetRecurringEventsAsync(long calendarId, DateTime? startDate = null, DateTime? endDate = null, CancellationToken cancellationToken = default)
    {
        return [];
    }

    /// <summary>
    /// Builds busy time from the user's events across all calendars, with recurring events expanded
    /// by GetUserEventsInRangeAsync.
    /// </summary>
    public async Task<FreeBusyInfo> GetFreeBusyAsync(long userId, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default)
    {
        try
        {
            // Get all events for the user in the date range across all calendars
            var events = await GetUserEventsInRangeAsync(userId, startDate, endDate, cancellationToken);
            
            var freeBusyInfo = new FreeBusyInfo
            {
                StartDate = startDate,
                EndDate = endDate
            };

            // Cancelled events and events whose Transparency is TRANSPARENT (any case) do not
            // block time. Every other event adds one Busy period with its own start and end;
            // overlapping events are not merged.
            foreach (var evt in events.Where(e => e.Status != EventStatus.Cancelled && !string.Equals(e.Transparency, "TRANSPARENT", StringComparison.OrdinalIgnoreCase)))
            {
                freeBusyInfo.BusyPeriods.Add(new BusyPeriod
                {
                    StartDate = evt.StartDate,
                    EndDate = evt.EndDate,
                    Status = BusyStatus.Busy
                });
            }

            return freeBusyInfo;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to get free/busy info for user {UserId}", userId);
            // On failure the result is an empty FreeBusyInfo without the requested StartDate and
            // EndDate, not an exception.
            return new FreeBusyInfo();
        }
    }

    /// <summary>
    /// Users are queried one after another, in list order. A failure for one user yields an empty
    /// entry for that user and does not stop the loop, because GetFreeBusyAsync catches its own
    /// errors. A user id listed twice appears twice.
    /// </summary>
    public async Task<List<FreeBusyInfo>> GetMultipleFreeBusyAsync(List<long> userIds, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default)
    {
        var freeBusyList = new List<FreeBusyInfo>();

        foreach (var userId in userIds)
        {
            var freeBusy = await GetFreeBusyAsync(userId, startDate, endDate, cancellationToken);
            freeBusyList.Add(freeBusy);
        }

        return freeBusyList;
    }

    /// <summary>
    /// Unlike GetFreeBusyAsync, this check does not skip cancelled or transparent events, so any
    /// collected event blocks the slot. An exception returns false, so the slot is reported as
    /// taken.
    /// </summary>
    public async Task<bool> IsTimeSlotAvailableAsync(long userId, DateTime startTime, DateTime endTime, CancellationToken cancellationToken = default)
    {
        try
        {
            var events = await GetUserEventsInRangeAsync(userId, startTime, endTime, cancellationToken);
            
            // Check for any overlap
            return !events.Any(evt =>
                (startTime >= evt.StartDate && startTime < evt.EndDate) ||
                (endTime > evt.StartDate && endTime <= evt.EndDate) ||
                (startTime <= evt.StartDate && endTime >= evt.EndDate)
            );
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to check time slot availability for user {UserId}", userId);
            return false;
        }
    }

    /// <summary>The user's events that overlap the range, a recurring event as its occurrences in the range</summary>
    private async Task<List<CalendarEvent>> GetUserEventsInRangeAsync(long userId, DateTime startDate, DateTime endDate, CancellationToken cancellationToken)
    {
        var events = new List<CalendarEvent>();
        // The repository receives DateTime.MinValue instead of startDate as its lower bound, so an
        // event that began earlier but runs into the window is not cut off by that bound.
        // Recurring events also need their first instance, which may lie far before the window.
        foreach (var evt in await _eventRepository.GetByUserIdAndDateRangeAsync(userId.ToString(), DateTime.MinValue, endDate, cancellationToken))
        {
            // Any event with a recurrence rule is replaced by its expanded occurrences for the
            // window. The stored master itself is not added.
            if (!string.IsNullOrEmpty(evt.RecurrenceRule))
                events.AddRange(await _formatService.ExpandRecurringEventAsync(evt, startDate, endDate, cancellationToken));
            else if (evt.EndDate > startDate)
                events.Add(evt);
        }
        return events;
    }

    public async Task<bool> AddAttendeeAsync(long eventId, string attendeeEmail, string attendeeName = "", CancellationToken cancellationToken = default)
    {
        return true;
    }

    public async Task<bool> RemoveAttendeeAsync(long eventId, string attendeeEmail, CancellationToken cancellationToken = default)
    {
        return true;
    }

    public async Task<bool> UpdateAttendeeStatusAsync(long eventId, string attendeeEmail, AttendeeStatus status, CancellationToken cancellationToken = default)
    {
        return true;
    }

    public async Task<List<Attendee>> GetEventAttendeesAsync(long eventId, CancellationToken cancellationToken = default)
    {
        return [];
    }

    public async Task<List<CalendarEvent>> ExpandRecurringEventAsync(long eventId, DateTime startDate, DateTime endDate, CancellationToken cancellationToken = default)
    {
        return [];
    }

    public async Task<bool> UpdateRecurrencePatternAsync(long eventId, RecurrencePattern pattern, CancellationToken cancellationToken = default)
    {
        return true;
    }

    public async Task<bool> DeleteRecurringEventAsync(long eventId, RecurrenceDeleteMode mode, CancellationToken cancellationToken = default)
    {
        return true;
    }

    public async Task<List<EventAlarm>> GetEventAlarmsAsync(long eventId, CancellationToken cancellationToken = default)
    {
        return [];
    }

    public async Task<bool> AddEventAlarmAsync(long eventId, EventAlarm alarm, CancellationToken cancellationToken = default)
    {
        return true;
    }

    public async Task<bool> RemoveEventAlarmAsync(long eventId, long alarmId, CancellationToken cancellationToken = default)
    {
        return true;
    }

    public async Task<List<CalendarEvent>> GetUpcomingEventsAsync(long userId, int days = 7, CancellationToken cancellationToken = default)
    {
        return [];
    }

    public async Task<string> ExportCalendarAsync(long calendarId, CalendarFormat format, CancellationToken cancellationToken = default)
    {
        return string.Empty;
    }

    public async Task<bool> ImportCalendarAsync(long calendarId, string calendarData, CalendarFormat format, CancellationToken cancellationToken = default)
    {
        return true;
    }

    public async Task<string> ExportEventAsync(long eventId, CalendarFormat format, CancellationToken cancellationToken = default)
    {
        return string.Empty;
    }

    public async Task<bool> ImportEventAsync(long calendarId, string eventData, CalendarFormat format, CancellationToken cancellationToken = default)
    {
        return true;
    }

    public async Task<SyncToken> GetSyncTokenAsync(long calendarId, CancellationToken cancellationToken = default)
    {
        return new SyncToken();
    }

    public async Task<List<CalendarEvent>> GetChangesSinceAsync(long calendarId, string syncToken, CancellationToken cancellationToken = default)
    {
        return [];
    }

    public async Task<bool> UpdateSyncTokenAsync(long calendarId, string syncToken, CancellationToken cancellationToken = default)
    {
        return true;
    }

    public async Task<bool> CreateResourceAsync(string path, string content, string contentType, CancellationToken cancellationToken = default) => true;
    public async Task<string?> GetResourceAsync(string path, CancellationToken cancellationToken = default) => null;
    public async Task<bool> UpdateResourceAsync(string path, string content, string contentType, CancellationToken cancellationToken = default) => true;
    public async Task<bool> DeleteResourceAsync(string path, CancellationToken cancellationToken = default) => true;
    public async Task<List<ResourceInfo>> ListResourcesAsync(string path, CancellationToken cancellationToken = default) => [];
    public async Task<bool> MoveResourceAsync(string sourcePath, string targetPath, CancellationToken cancellationToken = default) => true;
    public async Task<bool> CopyResourceAsync(string sourcePath, string targetPath, CancellationToken cancellationToken = default) => true;
    public async Task<Dictionary<string, string>> GetPropertiesAsync(string path, List<string> properties, CancellationToken cancellationToken = default) => [];
    public async Task<bool> SetPropertiesAsync(string path, Dictionary<string, string> properties, CancellationToken cancellationToken = default) => true;
    public async Task<bool> DeletePropertiesAsync(string path, List<string> properties, CancellationToken cancellationToken = default) => true;
    public async Task<string> LockResourceAsync(string path, int timeoutSeconds = 3600, CancellationToken cancellationToken = default) => Guid.NewGuid().ToString();
    public async Task<bool> UnlockResourceAsync(string path, string lockToken, CancellationToken cancellationToken = default) => true;
    public async Task<LockInfo?> GetLockInfoAsync(string path, CancellationToken cancellationToken = default) => null;
    public async Task<bool> RefreshLockAsync(string path, string lockToken, int timeoutSeconds = 3600, CancellationToken cancellationToken = default) => true;

    // The ICalDavService members take CalDAV paths, /caldav/users/{userId}/{calendar}/[{eventId}.ics], whose user must own the calendar
    public async Task<string?> GetCalendarDataAsync(string path, CancellationToken cancellationToken = default)
    {
        // The resolved target carries the owning user, the calendar, the event segment of the
        // path, and the stored event when one matches. A path that does not resolve gives null
        // here, and this method then returns null.
        var target = await CalDavWebDavService.ResolvePathAsync(_dataService, path, cancellationToken);
        // A path naming an existing event returns that event alone as iCalendar text.
        if (target?.Event != null)
            return await _formatService.ConvertEventToICalendarAsync(target.Event, cancellationToken);
        // A calendar path with no event segment returns the whole collection, with events fetched
        // for the resolved user. A path whose event segment names no stored event returns null,
        // not the calendar.
        return target?.Calendar != null && target.EventId == null
            ? await _formatService.ConvertToICalendarAsync(target.Calendar,
                await _dataService.GetCalendarEventsAsync(target.Calendar.Id.ToString(), target.UserId, cancellationToken), cancellationToken)
            : null;
    }

    /// <summary>A new event from the body's VEVENT (none: refused), kept under the path's resource name</summary>
    public async Task<bool> CreateEventAsync(string path, string eventData, CancellationToken cancellationToken = default)
    {
        // Creation needs the path to resolve to a calendar. The event segment of the path becomes
        // the new event's resource name.
        var target = await CalDavWebDavService.ResolvePathAsync(_dataService, path, cancellationToken);
        // Parsing is skipped when the calendar did not resolve. That case, and a body the parser
        // returns null for, both end in false.
        var newEvent = target?.Calendar != null ? await _formatService.ParseICalendarEventAsync(eventData, cancellationToken) : null;
        if (newEvent == null)
            return false;
        // The client's raw body is stored alongside the parsed fields.
        newEvent.IcalData = eventData;
        // The event is stored under the name the client chose in the path, not under its Uid or
        // database id.
        newEvent.ResourceName = target.EventId;
        // Success means the data service returned a created event rather than null.
        return await _dataService.CreateCalendarEventAsync(target.Calendar.Id.ToString(), target.UserId, newEvent, cancellationToken) != null;
    }

    public async Task<bool> UpdateEventAsync(string path, string eventData, string etag, CancellationToken cancellationToken = default)
    {
        // Updating needs the path to resolve to an event that already exists. A PUT to a name that
        // is not stored returns false here, so it must go through CreateEventAsync instead.
        var target = await CalDavWebDavService.ResolvePathAsync(_dataService, path, cancellationToken);
        var updatedEvent = target?.Event != null ? await _formatService.ParseICalendarEventAsync(eventData, cancellationToken) : null;
        if (updatedEvent == null)
            return false;
        updatedEvent.IcalData = eventData;
        // The stored event's id and the resolved user are passed, so the parsed body replaces that
        // event, and the raw text is kept as its new IcalData.
        return await _dataService.UpdateCalendarEventAsync(target.Event.Id.ToString(), target.UserId, updatedEvent, cancellationToken);
    }

    public async Task<bool> DeleteEventAsync(string path, string etag, CancellationToken cancellationToken = default)
    {
        var target = await CalDavWebDavService.ResolvePathAsync(_dataService, path, cancellationToken);
        // Short-circuits to false when the path does not resolve to a stored event, so the data
        // service is called only for an event that exists.
        return target?.Event != null && await _dataService.DeleteCalendarEventAsync(target.Event.Id.ToString(), target.UserId, cancellationToken);
    }
}
