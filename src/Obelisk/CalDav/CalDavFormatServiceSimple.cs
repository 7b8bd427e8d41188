/*
 * Converts between the application's calendar and event model and iCalendar text using Ical.Net,
 * in both directions. Export builds an Ical.Net calendar, maps each event's fields, attendees,
 * alarms and recurrence rule onto it, then serializes it. Import loads the text and maps each
 * VEVENT back into a new entity. The single-item methods delegate to the list methods: the
 * single-event export wraps the event in a temporary calendar, and the single-event parse keeps
 * the first result. Recurrence expansion exports an event and loads it again so that Ical.Net can
 * compute its occurrences. The file also hashes ids and modification times into ETags and builds
 * and reads VFREEBUSY data; the public methods log exceptions and return empty or fallback values
 * instead of throwing them.
 */
using System.Text;
using Ical.Net;
using Ical.Net.Serialization;
using Ical.Net.DataTypes;
using Ical.Net.CalendarComponents;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using TorroZo.Common.Obelisk.Calendar;
using TorroZo.Common.Obelisk.Configuration;
using CalendarEvent = TorroZo.Common.Obelisk.Calendar.CalendarEvent;
using EventStatus = TorroZo.Common.Obelisk.Calendar.EventStatus;
using RecurrencePattern = Ical.Net.DataTypes.RecurrencePattern;

namespace TorroZo.Services.Obelisk.CalDav;

/// <summary>
/// Simple CalDAV format service implementation using available libraries
/// </summary>
public class CalDavFormatServiceSimple : ICalDavFormatService
{
    private readonly CalDavOptions _options;
    private readonly ILogger<CalDavFormatServiceSimple> _logger;
    /// <summary>
    /// Created once in the constructor and shared by ConvertToICalendarAsync and
    /// GenerateFreeBusyAsync.
    /// </summary>
    private readonly CalendarSerializer _serializer;

    public CalDavFormatServiceSimple(
        IOptions<CalDavOptions> options,
        ILogger<CalDavFormatServiceSimple> logger)
    {
        _options = options.Value;
        _logger = logger;
        _serializer = new CalendarSerializer();
    }

    /// <summary>
    /// Convert calendar and events to iCalendar (.ics) format
    /// </summary>
    public async Task<string> ConvertToICalendarAsync(
        Common.Obelisk.Calendar.Calendar calendar,
        List<CalendarEvent> events,
        CancellationToken cancellationToken = default)
    {
        // Any exception raised while mapping or serializing is logged, and the method returns
        // string.Empty instead of a partial calendar.
        try
        {
            _logger.LogDebug("Converting calendar {CalendarId} with {EventCount} events to iCalendar format",
                calendar.Id, events.Count);

            // The calendar-level header is fixed: iCalendar version 2.0, Gregorian scale and
            // METHOD PUBLISH, whatever the source calendar holds.
            var icalCalendar = new Ical.Net.Calendar
            {
                ProductId = "-//TorroZo Mail Server//CalDAV 1.0//EN",
                Version = "2.0",
                Scale = "GREGORIAN",
                Method = "PUBLISH"
            };

            // X-WR-CALNAME is always written. Description and colour are written only when they
            // are non-empty.
            icalCalendar.AddProperty("X-WR-CALNAME", calendar.Name);
            
            if (!string.IsNullOrEmpty(calendar.Description))
                icalCalendar.AddProperty("X-WR-CALDESC", calendar.Description);
                
            if (!string.IsNullOrEmpty(calendar.Color))
                icalCalendar.AddProperty("X-APPLE-CALENDAR-COLOR", calendar.Color);
            
            // Add timezone if specified
            if (!string.IsNullOrEmpty(calendar.TimeZone) && calendar.TimeZone != "UTC")
            {
                icalCalendar.AddProperty("X-WR-TIMEZONE", calendar.TimeZone);
            }

            // Convert events
            foreach (var eventEntity in events)
            {
                // Stored times are tagged as UTC. UID falls back to the entity Id when Uid is
                // null, and LAST-MODIFIED falls back to the creation time. DTSTAMP takes the
                // current time, so exporting the same event twice gives different text.
                var icalEvent = new Ical.Net.CalendarComponents.CalendarEvent
                {
                    Uid = eventEntity.Uid ?? eventEntity.Id.ToString(),
                    Summary = eventEntity.Title,
                    Description = eventEntity.Description,
                    Location = eventEntity.Location,
                    DtStart = new CalDateTime(eventEntity.StartDate, "UTC"),
                    DtEnd = new CalDateTime(eventEntity.EndDate, "UTC"),
                    Created = new CalDateTime(eventEntity.CreatedOnUtc, "UTC"),
                    LastModified = new CalDateTime(eventEntity.ModifiedOnUtc ?? eventEntity.CreatedOnUtc, "UTC"),
                    DtStamp = new CalDateTime(DateTime.UtcNow, "UTC")
                };

                // Handle all-day events
                if (eventEntity.IsAllDay)
                {
                    // These replace the timed values with date-only values (the false argument
                    // means no time part). For example, a start of 09:30 becomes a DATE value for
                    // that same day, and the time of day is lost.
                    icalEvent.DtStart = new CalDateTime(eventEntity.StartDate.Date, false);
                    icalEvent.DtEnd = new CalDateTime(eventEntity.EndDate.Date, false);
                }

                // Add organizer
                if (!string.IsNullOrEmpty(eventEntity.Organizer))
                {
                    // Organizer addresses are stored bare. The mailto: prefix is added here and
                    // stripped again on import.
                    icalEvent.Organizer = new Organizer($"mailto:{eventEntity.Organizer}");
                }

                // Add attendees
                if (eventEntity.Attendees != null)
                {
                    foreach (var attendee in eventEntity.Attendees)
                    {
                        // Every attendee is written as REQ-PARTICIPANT, whatever role the entity
                        // holds. The switch default sends NeedsAction, Completed and InProcess all
                        // to NEEDS-ACTION.
                        var icalAttendee = new Ical.Net.DataTypes.Attendee($"mailto:{attendee.Email}")
                        {
                            CommonName = attendee.Name,
                            Role = "REQ-PARTICIPANT",
                            ParticipationStatus = attendee.AttendeeStatus switch
                            {
                                AttendeeStatus.Accepted => "ACCEPTED",
                                AttendeeStatus.Declined => "DECLINED",
                                AttendeeStatus.Tentative => "TENTATIVE",
                                AttendeeStatus.Delegated => "DELEGATED",
                                _ => "NEEDS-ACTION"
                            }
                        };

                        icalEvent.Attendees.Add(icalAttendee);
                    }
                }

                // Add categories
                if (!string.IsNullOrEmpty(eventEntity.Categories))
                {
                    // Categories are stored as one comma-separated string. Empty entries are
                    // dropped and each name is trimmed, so "Work, Travel,," becomes "Work" and
                    // "Travel".
                    var categories = eventEntity.Categories.Split(',', StringSplitOptions.RemoveEmptyEntries)
                        .Select(c => c.Trim()).ToList();
                    foreach (var category in categories)
                    {
                        icalEvent.Categories.Add(category);
                    }
                }

                // Add priority
                if (eventEntity.Priority > 0)
                {
                    icalEvent.Priority = eventEntity.Priority;
                }

                // Add status
                icalEvent.Status = eventEntity.Status switch
                {
                    EventStatus.Tentative => "TENTATIVE",
                    EventStatus.Confirmed => "CONFIRMED",
                    EventStatus.Cancelled => "CANCELLED",
                    _ => "CONFIRMED"
                };

                // Add visibility/classification
                icalEvent.Class = eventEntity.Visibility switch
                {
                    EventVisibility.Public => "PUBLIC",
                    EventVisibility.Private => "PRIVATE",
                    EventVisibility.Confidential => "CONFIDENTIAL",
                    _ => "PRIVATE"
                };

                // Add alarms
                if (eventEntity.Alarms != null)
                {
                    foreach (var alarm in eventEntity.Alarms)
                    {
                        // Action is matched case-insensitively, and any other value becomes
                        // DISPLAY. Description falls back to the event title. The trigger is built
                        // from whole minutes only: the int cast truncates, so -15.5 minutes (15
                        // minutes 30 seconds before) becomes -15.
                        var icalAlarm = new Alarm
                        {
                            Action = alarm.Action.ToUpperInvariant() switch
                            {
                                "DISPLAY" => "DISPLAY",
                                "EMAIL" => "EMAIL",
                                "AUDIO" => "AUDIO",
                                _ => "DISPLAY"
                            },
                            Description = alarm.Description ?? eventEntity.Title,
                            Trigger = new Trigger(new Duration(0, 0, null, (int)alarm.Trigger.TotalMinutes, null))
                        };

                        icalEvent.Alarms.Add(icalAlarm);
                    }
                }

                // Add recurrence if present
                if (!string.IsNullOrEmpty(eventEntity.RecurrenceRule))
                {
                    // A rule that cannot be parsed is dropped with a warning, but the event is
                    // still exported without it.
                    try
                    {
                        var recurrence = new RecurrencePattern(eventEntity.RecurrenceRule);
                        // UNTIL is set only when the rule has no COUNT, because RFC 5545 does not
                        // allow both in one RRULE. When it is set, it replaces any UNTIL already
                        // in the rule text.
                        if (eventEntity.RecurrenceEndDate.HasValue && recurrence.Count == null)
                        {
                            try
                            {
                                recurrence.Until = new CalDateTime(eventEntity.RecurrenceEndDate.Value, "UTC");
                            }
                            catch (Exception ex)
                            {
                                _logger.LogWarning(ex, "Failed to set recurrence end date for event {EventId}", eventEntity.Id);
                            }
                        }
                        icalEvent.RecurrenceRules.Add(recurrence);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Failed to parse recurrence rule: {Rule}", eventEntity.RecurrenceRule);
                    }
                }

                icalCalendar.Events.Add(icalEvent);
            }

            // Serialization runs only after every event has been added. Any error in it falls to
            // the outer catch.
            var result = _serializer.SerializeToString(icalCalendar);
            
            _logger.LogDebug("Successfully converted calendar {CalendarId} to iCalendar format ({Length} characters)",
                calendar.Id, result.Length);
                
            // All the work above is synchronous, and the cancellation token is not checked.
            return await Task.FromResult(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to convert calendar {CalendarId} to iCalendar format", calendar.Id);
            return string.Empty;
        }
    }

    /// <summary>
    /// Convert single event to iCalendar format
    /// </summary>
    public async Task<string> ConvertEventToICalendarAsync(
        CalendarEvent calendarEvent,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // The wrapper gets a fresh ObjectId and the fixed name "Single Event", so the output
            // carries that X-WR-CALNAME and METHOD PUBLISH. The inner call already catches its own
            // errors, so this catch only sees failures in building the wrapper.
            var tempCalendar = new Common.Obelisk.Calendar.Calendar
            {
                Id = MongoDB.Bson.ObjectId.GenerateNewId().ToString(),
                Name = "Single Event"
            };

            return await ConvertToICalendarAsync(tempCalendar, new List<CalendarEvent> { calendarEvent }, cancellationToken);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to convert event {EventId} to iCalendar format", calendarEvent.Id);
            return string.Empty;
        }
    }

    /// <summary>
    /// Parse iCalendar data to extract events
    /// </summary>
    public async Task<List<CalendarEvent>> ParseICalendarEventsAsync(
        string iCalendarData,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // If the text cannot be loaded, the outer catch returns an empty list.
            var icalCalendar = Ical.Net.Calendar.Load(iCalendarData);
            var events = new List<CalendarEvent>();

            foreach (var icalEvent in icalCalendar.Events)
            {
                // Id is a new value that the caller may replace. A missing DTSTART gives the
                // current time. The end comes from DTEND, then from DTSTART plus the effective
                // duration, and finally from now plus one hour. IsAllDay is true only when DTSTART
                // exists and has no time part. Both ModifiedOnUtc and LastModified come from
                // LAST-MODIFIED. Organizer strips the lower-case mailto: prefix. CLASS is matched
                // case-insensitively against enum names, and a missing or unmatched value gives
                // Public, while export defaults unknown values to PRIVATE.
                var eventEntity = new CalendarEvent
                {
                    Id = new DbObjectId(), // Will be updated by caller if needed
                    Uid = icalEvent.Uid,
                    Title = icalEvent.Summary,
                    Description = icalEvent.Description,
                    Location = icalEvent.Location,
                    StartDate = icalEvent.DtStart?.AsUtc ?? DateTime.UtcNow,
                    EndDate = icalEvent.DtEnd?.AsUtc ?? icalEvent.DtStart?.Add(icalEvent.EffectiveDuration).AsUtc ?? DateTime.UtcNow.AddHours(1),
                    IsAllDay = icalEvent.DtStart?.HasTime == false,
                    CreatedOnUtc = icalEvent.Created?.AsUtc ?? DateTime.UtcNow,
                    ModifiedOnUtc = icalEvent.LastModified?.AsUtc ?? DateTime.UtcNow,
                    LastModified = icalEvent.LastModified?.AsUtc ?? DateTime.UtcNow,
                    Organizer = icalEvent.Organizer?.Value?.ToString()?.Replace("mailto:", ""),
                    RecurrenceRule = icalEvent.RecurrenceRule?.ToString(),
                    Visibility = Enum.TryParse<EventVisibility>(icalEvent.Class, true, out var visibility) ? visibility : EventVisibility.Public
                };

                // Parse categories - Categories is a HashSet<string>
                if (icalEvent.Categories.Any())
                {
                    // Names are joined with bare commas, so "Work" and "Travel" are stored as
                    // "Work,Travel". The export split reads this form back.
                    eventEntity.Categories = string.Join(",", icalEvent.Categories);
                }

                // Parse priority
                if (icalEvent.Priority > 0)
                {
                    // Only positive values are copied. Otherwise the entity keeps its default
                    // priority.
                    eventEntity.Priority = icalEvent.Priority;
                }

                // Parse status
                if (icalEvent.Status != null)
                {
                    // A missing STATUS leaves the entity's default value. An unrecognised one
                    // becomes Confirmed.
                    eventEntity.Status = icalEvent.Status.ToString().ToUpperInvariant() switch
                    {
                        "TENTATIVE" => EventStatus.Tentative,
                        "CONFIRMED" => EventStatus.Confirmed,
                        "CANCELLED" => EventStatus.Cancelled,
                        _ => EventStatus.Confirmed
                    };
                }

                // Parse attendees
                if (icalEvent.Attendees.Any())
                {
                    // The mailto: prefix is stripped from each address, and a missing address or
                    // name becomes an empty string. Role keeps Ical.Net's text, or
                    // "RequiredParticipant" when it is absent. The status mapping covers all seven
                    // statuses that the entity enum lists.
                    eventEntity.Attendees = icalEvent.Attendees.Select(a => new TorroZo.Common.Obelisk.Calendar.Attendee
                    {
                        Email = a.Value?.ToString()?.Replace("mailto:", "") ?? "",
                        Name = a.CommonName ?? "",
                        AttendeeStatus = a.ParticipationStatus?.ToString()?.ToUpperInvariant() switch
                        {
                            "NEEDS-ACTION" => AttendeeStatus.NeedsAction,
                            "ACCEPTED" => AttendeeStatus.Accepted,
                            "DECLINED" => AttendeeStatus.Declined,
                            "TENTATIVE" => AttendeeStatus.Tentative,
                            "DELEGATED" => AttendeeStatus.Delegated,
                            "COMPLETED" => AttendeeStatus.Completed,
                            "IN-PROCESS" => AttendeeStatus.InProcess,
                            _ => AttendeeStatus.NeedsAction
                        },
                        Role = a.Role?.ToString() ?? "RequiredParticipant"
                    }).ToList();
                }

                // Parse alarms
                if (icalEvent.Alarms.Any())
                {
                    // Action is kept as written, without the normalisation used on export. A
                    // trigger with no duration, such as an absolute-time trigger, falls back to 15
                    // minutes before the start.
                    eventEntity.Alarms = icalEvent.Alarms.Select(a => new TorroZo.Common.Obelisk.Calendar.EventAlarm
                    {
                        Action = a.Action ?? "DISPLAY",
                        Description = a.Description ?? eventEntity.Title,
                        Trigger = a.Trigger?.Duration?.ToTimeSpanUnspecified() ?? TimeSpan.FromMinutes(-15) // Default fallback
                    }).ToList();
                }

                events.Add(eventEntity);
            }

            _logger.LogDebug("Successfully parsed {EventCount} events from iCalendar data", events.Count);
            return events;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse iCalendar data");
            return new List<CalendarEvent>();
        }
    }

    /// <summary>
    /// Parse iCalendar data to extract single event
    /// </summary>
    public async Task<CalendarEvent?> ParseICalendarEventAsync(
        string eventData,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Returns the first VEVENT, or null when there is none. Parse failures also end as
            // null, because the list method returns an empty list instead of throwing.
            var events = await ParseICalendarEventsAsync(eventData, cancellationToken);
            return events.FirstOrDefault();
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse iCalendar event data");
            return null;
        }
    }

    /// <summary>
    /// Validate iCalendar data format
    /// </summary>
    public async Task<FormatValidationResult> ValidateICalendarAsync(
        string iCalendarData,
        CancellationToken cancellationToken = default)
    {
        // The result is valid whenever Ical.Net can load the text. VEVENT is the only component
        // type reported, and only when at least one is present.
        var result = new FormatValidationResult();

        try
        {
            var calendar = Ical.Net.Calendar.Load(iCalendarData);

            result.IsValid = true;
            result.ParsedVersion = calendar.Version;

            // Check components
            if (calendar.Events.Any())
                result.SupportedComponents.Add("VEVENT");
        }
        catch (Exception ex)
        {
            result.IsValid = false;
            result.Errors.Add($"Parse error: {ex.Message}");
        }

        return result;
    }

    /// <summary>
    /// Generate ETag for calendar or event
    /// </summary>
    public async Task<string> GenerateETagAsync(
        Common.Obelisk.Calendar.Calendar calendar,
        List<CalendarEvent> events,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Create hash from calendar ID, modified time, and event hashes
            var combinedData = new StringBuilder();
            // The hash input covers the calendar Id and its modification time (or creation time)
            // to the millisecond. Changes to event content show up only if they also move
            // ModifiedOnUtc.
            combinedData.Append(calendar.Id);
            combinedData.Append((calendar.ModifiedOnUtc ?? calendar.CreatedOnUtc).ToString("yyyyMMddHHmmssfff"));

            // Events are ordered by Id first, so the same events in any list order produce the
            // same ETag.
            foreach (var eventEntity in events.OrderBy(e => e.Id))
            {
                combinedData.Append(eventEntity.Id);
                combinedData.Append((eventEntity.ModifiedOnUtc ?? eventEntity.CreatedOnUtc).ToString("yyyyMMddHHmmssfff"));
            }

            using var sha256 = System.Security.Cryptography.SHA256.Create();
            var hashBytes = sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(combinedData.ToString()));
            // SHA-256 gives 32 bytes, which Base64 encodes as 44 characters with one '=' of
            // padding. Trimming leaves 43 URL-safe characters, and the result is wrapped in double
            // quotes as HTTP ETags require.
            var eTag = $"\"{Convert.ToBase64String(hashBytes).Replace("+", "-").Replace("/", "_").TrimEnd('=')}\"";

            return await Task.FromResult(eTag);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate ETag for calendar {CalendarId}", calendar.Id);
            // The fallback is random, so every failed call yields a different ETag.
            return $"\"{Guid.NewGuid():N}\""; // Fallback to random ETag
        }
    }

    /// <summary>
    /// Extract timezone information from iCalendar data
    /// </summary>
    public async Task<List<string>> ExtractTimezonesAsync(
        string iCalendarData,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var calendar = Ical.Net.Calendar.Load(iCalendarData);
            // Returns the TZID of each VTIMEZONE component in document order. If there are none,
            // the list is empty.
            return await Task.FromResult(calendar.TimeZones.Select(tz => tz.TzId).ToList());
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to extract timezones from iCalendar data");
            return new List<string>();
        }
    }

    /// <summary>
    /// Expand recurring event instances within a date range (occurrences of its RRULE, through Ical.Net, that overlap the range)
    /// </summary>
    public async Task<List<CalendarEvent>> ExpandRecurringEventAsync(
        CalendarEvent recurringEvent,
        DateTime startDate,
        DateTime endDate,
        CancellationToken cancellationToken = default)
    {
        try
        {
            var instances = new List<CalendarEvent>();
            
            // For now, return the original event if it's not recurring or within range
            if (recurringEvent.RecurrenceRule == null)
            {
                // A non-recurring event is included only when its start falls within the inclusive
                // range. An event that starts before the range but overlaps it is left out.
                if (recurringEvent.StartDate >= startDate && recurringEvent.StartDate <= endDate)
                {
                    instances.Add(recurringEvent);
                }
                return instances;
            }

            // For recurring events, one copy per occurrence of the event as exported (RRULE, UNTIL from RecurrenceEndDate)
            var icalEvent = Ical.Net.Calendar.Load(await ConvertEventToICalendarAsync(recurringEvent, cancellationToken)).Events.First();
            // Occurrences are generated from startDate and kept while they fall before endDate.
            foreach (var occurrence in icalEvent.GetOccurrences(new CalDateTime(startDate, "UTC")).TakeWhileBefore(new CalDateTime(endDate, "UTC")))
            {
                // A JSON round trip gives each instance its own copy, so changing one instance
                // does not touch the original or any other instance. Every copy keeps the original
                // Id and Uid.
                var instance = System.Text.Json.JsonSerializer.Deserialize<CalendarEvent>(System.Text.Json.JsonSerializer.Serialize(recurringEvent))!;
                instance.StartDate = occurrence.Period.StartTime.AsUtc;
                // The original duration is kept. For example, a 10:00–11:00 weekly event whose
                // next occurrence starts at 10:00 gets an end of 11:00.
                instance.EndDate = instance.StartDate + (recurringEvent.EndDate - recurringEvent.StartDate);
                instances.Add(instance);
            }
            
            _logger.LogDebug("Generated {OccurrenceCount} occurrences for recurring event {EventId}",
                instances.Count, recurringEvent.Id);

            return instances;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to expand recurring event {EventId}", recurringEvent.Id);
            return new List<CalendarEvent>();
        }
    }

    /// <summary>
    /// Find next weekly occurrence based on by-day rules
    /// </summary>
    private DateTime FindNextWeeklyOccurrence(DateTime currentDate, List<int> byDays, int interval)
    {
        // Convert our integer representations to DayOfWeek
        var daysOfWeek = byDays.Select(d => (DayOfWeek)d).OrderBy(d => d).ToList();
        
        // Find next day in current week
        var currentDayOfWeek = currentDate.DayOfWeek;
        var nextDayInWeek = daysOfWeek.FirstOrDefault(d => d > currentDayOfWeek);
        
        if (nextDayInWeek != default)
        {
            var daysToAdd = (int)nextDayInWeek - (int)currentDayOfWeek;
            return currentDate.AddDays(daysToAdd);
        }
        
        // Move to next interval week and start from first day
        var daysUntilNextOccurrence = (7 - (int)currentDayOfWeek) + (7 * (interval - 1)) + (int)daysOfWeek.First();
        return currentDate.AddDays(daysUntilNextOccurrence);
    }

    /// <summary>
    /// Generate VFREEBUSY response for a user
    /// </summary>
    public async Task<string> GenerateFreeBusyAsync(
        string userId,
        DateTime startDate,
        DateTime endDate,
        List<CalendarEvent> busyEvents,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // A new UID and the current DTSTAMP are used each time, so repeated calls with the
            // same input give different text.
            var calendar = new Ical.Net.Calendar
            {
                ProductId = "-//TorroZo Mail Server//CalDAV//EN",
                Version = "2.0"
            };

            var freeBusy = new FreeBusy
            {
                Uid = Guid.NewGuid().ToString(),
                DtStamp = new CalDateTime(DateTime.UtcNow, "UTC"),
                Start = new CalDateTime(startDate, "UTC"),
                End = new CalDateTime(endDate, "UTC")
            };

            // Add busy periods
            foreach (var evt in busyEvents)
            {
                // Each event becomes one BUSY period, whatever its status. Overlapping or adjacent
                // periods are not merged.
                var period = new Period(
                    new CalDateTime(evt.StartDate, "UTC"),
                    new CalDateTime(evt.EndDate, "UTC")
                );
                
                freeBusy.Entries.Add(new FreeBusyEntry(period, FreeBusyStatus.Busy));
            }

            calendar.FreeBusy.Add(freeBusy);

            // The shared serializer is used here, and any failure returns string.Empty.
            return await Task.FromResult(_serializer.SerializeToString(calendar));
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to generate VFREEBUSY for user {UserId}", userId);
            return string.Empty;
        }
    }

    /// <summary>
    /// Parse VFREEBUSY response
    /// </summary>
    public async Task<FreeBusyInfo> ParseFreeBusyAsync(
        string freeBusyData,
        CancellationToken cancellationToken = default)
    {
        try
        {
            // Only the first VFREEBUSY sets the range. If none is found, the range is
            // DateTime.MinValue to DateTime.MaxValue and no periods are added.
            var calendar = Ical.Net.Calendar.Load(freeBusyData);
            var freeBusy = calendar.FreeBusy.FirstOrDefault();
            
            var result = new FreeBusyInfo
            {
                StartDate = freeBusy?.Start?.AsUtc ?? DateTime.MinValue,
                EndDate = freeBusy?.End?.AsUtc ?? DateTime.MaxValue
            };

            if (freeBusy != null)
            {
                // One period per FREEBUSY value (Ical.Net 5 loads no FREEBUSY values, so they are read from the unfolded lines)
                var periodSerializer = new Ical.Net.Serialization.DataTypes.PeriodSerializer();
                // CRLF is turned into LF, then a newline followed by a space is removed to join
                // folded lines. Every line starting with FREEBUSY in the whole text is then read,
                // including lines from other VFREEBUSY components.
                foreach (var line in freeBusyData.Replace("\r\n", "\n").Replace("\n ", "").Split('\n').Where(l => l.StartsWith("FREEBUSY", StringComparison.OrdinalIgnoreCase)))
                {
                    // Parameters sit before the first colon. The text after "FBTYPE=" (seven
                    // characters) is taken and its hyphens are removed, so a value like
                    // BUSY-TENTATIVE becomes BUSYTENTATIVE and can match an enum name written
                    // without a hyphen. A missing or unmatched type gives Busy.
                    var fbType = line[..line.IndexOf(':')].Split(';').FirstOrDefault(p => p.StartsWith("FBTYPE=", StringComparison.OrdinalIgnoreCase))?[7..].Replace("-", "");
                    // The value after the first colon may list several periods separated by
                    // commas, each a start/end or start/duration pair. For example,
                    // "FREEBUSY;FBTYPE=BUSY:A/B,C/D" yields two BusyPeriods. EffectiveEndTime
                    // gives the end for either form.
                    foreach (var period in line[(line.IndexOf(':') + 1)..].Trim().Split(',').Select(v => (Period)periodSerializer.Deserialize(new StringReader(v))))
                    {
                        result.BusyPeriods.Add(new Common.Obelisk.Calendar.BusyPeriod
                        {
                            StartDate = period.StartTime.AsUtc,
                            EndDate = period.EffectiveEndTime.AsUtc,
                            Status = Enum.TryParse<BusyStatus>(fbType, true, out var status) ? status : BusyStatus.Busy
                        });
                    }
                }
            }

            return await Task.FromResult(result);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to parse VFREEBUSY data");
            // On any failure a default FreeBusyInfo is returned, not the partly filled result.
            return new FreeBusyInfo();
        }
    }
}
