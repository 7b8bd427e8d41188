/*
 * Calendar data: users' calendars, their events with recurrence, attendees and alarms, and the
 * free/busy types. Both stored types are marked for sequential ids, and events point to their
 * calendar through CalendarId. The empty types at the end have no members.
 */
using TorroZo.Data;

namespace TorroZo.Common.Obelisk.Calendar;

/// <summary>A user's calendar</summary>
[DbSequentialId]
public class Calendar : BaseEntity
{
    public DbObjectId UserId { get; set; }
    public string Name { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string Color { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
    public bool IsPublic { get; set; }
    public bool IsReadOnly { get; set; }
    /// <summary>
    /// A calendar always starts with a zone name, "UTC" by default, whereas an event's TimeZone
    /// stays null unless it is set.
    /// </summary>
    public string TimeZone { get; set; } = "UTC";
    public string Language { get; set; } = string.Empty;
    public Dictionary<string, string> Settings { get; set; } = new();
    /// <summary>
    /// ModifiedOnUtc is nullable and stays null until something sets it.
    /// </summary>
    public DateTime? ModifiedOnUtc { get; set; }
}

/// <summary>An event of a calendar; Categories are comma-joined, RecurrenceRule is an RRULE value</summary>
[DbSequentialId]
public class CalendarEvent : BaseEntity
{
    public DbObjectId CalendarId { get; set; }
    public string? Uid { get; set; }
    /// <summary>The name (without .ics) the event was PUT under in its calendar; null for events made otherwise (reached by their id)</summary>
    public string? ResourceName { get; set; }
    public string Title { get; set; } = string.Empty;
    public string? Description { get; set; }
    public string? Location { get; set; }
    public string? Organizer { get; set; }
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public bool IsAllDay { get; set; }
    public string? RecurrenceRule { get; set; }
    public DateTime? RecurrenceEndDate { get; set; }
    public List<DateTime> RecurrenceExceptions { get; set; } = new();
    public EventStatus Status { get; set; }
    public EventVisibility Visibility { get; set; }
    public string? Transparency { get; set; }
    public int Priority { get; set; }
    public string Categories { get; set; } = string.Empty;
    public List<string> Resources { get; set; } = new();
    public List<string> Attachments { get; set; } = new();
    /// <summary>
    /// The list properties of an event start empty rather than null, so callers can add to them at
    /// once.
    /// </summary>
    public List<Attendee> Attendees { get; set; } = new();
    public List<EventAlarm> Alarms { get; set; } = new();
    public string? IcalData { get; set; }
    public string? TimeZone { get; set; }
    public string? Language { get; set; }
    public DateTime? LastModified { get; set; }
    public DateTime? ModifiedOnUtc { get; set; }
}

public class Attendee
{
    public string Email { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public AttendeeStatus AttendeeStatus { get; set; }
    public string Role { get; set; } = string.Empty;
}

/// <summary>A reminder; Trigger is relative to the event's start (negative = before)</summary>
public class EventAlarm
{
    /// <summary>
    /// The action defaults to the iCalendar action DISPLAY, so an alarm made without one still has
    /// an action.
    /// </summary>
    public string Action { get; set; } = "DISPLAY";
    public string? Description { get; set; }
    /// <summary>
    /// Example: TimeSpan.FromMinutes(-15) fires fifteen minutes before the event starts.
    /// </summary>
    public TimeSpan Trigger { get; set; }
}

/// <summary>
/// These values mirror the iCalendar PARTSTAT values; NeedsAction is 0, so a new attendee defaults
/// to it.
/// </summary>
public enum AttendeeStatus { NeedsAction, Accepted, Declined, Tentative, Delegated, Completed, InProcess }

/// <summary>
/// Confirmed is value 0 and therefore the default status of a new event.
/// </summary>
public enum EventStatus { Confirmed, Tentative, Cancelled }

/// <summary>
/// Public is value 0 and therefore the default visibility.
/// </summary>
public enum EventVisibility { Public, Private, Confidential }

/// <summary>
/// These values follow the iCalendar FBTYPE values; Free is 0 and therefore the default.
/// </summary>
public enum BusyStatus { Free, Busy, BusyTentative, BusyUnavailable }

/// <summary>
/// StartDate and EndDate bound the span being asked about, and BusyPeriods lists the times within
/// it together with their status.
/// </summary>
public class FreeBusyInfo
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public List<BusyPeriod> BusyPeriods { get; set; } = new();
}

public class BusyPeriod
{
    public DateTime StartDate { get; set; }
    public DateTime EndDate { get; set; }
    public BusyStatus Status { get; set; }
}

// Named only in the signatures of CalDavService's stubs
public enum CalendarPermission { }

public class RecurrencePattern { }

public enum RecurrenceDeleteMode { }

public enum CalendarFormat { }

public class SyncToken { }

public class ResourceInfo { }

public class LockInfo { }
