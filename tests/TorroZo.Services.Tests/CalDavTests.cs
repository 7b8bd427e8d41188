/*
 * Exercises the calendar services against MongoDB through the test host's container:
 * CalDavDataService takes string ids and an owner id on each call, CalDavService takes long ids
 * and owner numbers, and ICalDavFormatService reads and writes iCalendar text. Every test first
 * calls StartAsync, which builds a host, drops the calendar and event collections and returns the
 * resolved services, so each test starts from empty storage. The shared "db" collection keeps
 * xUnit from running these tests in parallel with the others that use the same database. The At
 * and Event helpers build March 2025 UTC times and short events, so expected values read as days
 * and hours.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Common.Obelisk.Calendar;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Obelisk.CalDav;
using Xunit;
using CalendarModel = TorroZo.Common.Obelisk.Calendar.Calendar;

namespace TorroZo.Services.Tests;

/// <summary>
/// Calendars and events on MongoDB (CalDavDataService with string ids and owner checks, CalDavService with long ids),
/// iCalendar text in and out (CalDavFormatServiceSimple on Ical.Net, CalDavDataService's hand-written pair)
/// </summary>
[Collection("db")]
public class CalDavTests
{
    /// <summary>
    /// Passes a setting that turns IMAP off when building the host. Drops the two collections named
    /// by MongoDbCentre.GetCollectionName before any service is resolved, so data left by an
    /// earlier test cannot show up in lists or counts. The caller owns the returned app and
    /// disposes it with await using.
    /// </summary>
    private static async Task<(WebApplication App, CalDavDataService Data, CalDavService Service, ICalDavFormatService Format, DbCentre Db)> StartAsync()
    {
        var app = TestHost.Build("--MailServer:Imap:Enabled=false");
        var db = app.Services.GetRequiredService<DbCentre>();
        foreach (var type in new[] { typeof(CalendarModel), typeof(CalendarEvent) })
            await db.Database.DropCollectionAsync(MongoDbCentre.GetCollectionName(type));
        return (app, app.Services.GetRequiredService<CalDavDataService>(), app.Services.GetRequiredService<CalDavService>(),
            app.Services.GetRequiredService<ICalDavFormatService>(), db);
    }

    /// <summary>
    /// Parses the id's string form into the long that CalDavService calls take, so it works only
    /// when that text is numeric; any other text makes long.Parse throw FormatException.
    /// </summary>
    private static long Id(DbObjectId id) => long.Parse(id.ToString());

    /// <summary>
    /// At(10, 9) is 10 March 09:00 UTC, and At(10, 14, 30) is 14:30 on the same day.
    /// </summary>
    private static DateTime At(int day, int hour, int minute = 0) => new(2025, 3, day, hour, minute, 0, DateTimeKind.Utc);

    /// <summary>
    /// Event("b", At(10, 13), 2) runs 13:00 to 15:00; the default length is one hour.
    /// </summary>
    private static CalendarEvent Event(string title, DateTime start, int hours = 1) => new() { Title = title, StartDate = start, EndDate = start.AddHours(hours) };

    [Fact]
    public async Task Calendars_create_list_get_update_and_delete_with_their_events()
    {
        var (app, data, _, _, db) = await StartAsync();
        await using var _ = app;

        // Per the asserts below, the first calendar of owner "7" comes back as the default one and
        // the second does not.
        var home = await data.CreateCalendarAsync("7", "Home", "mine");
        var work = await data.CreateCalendarAsync("7", "Work");
        Assert.True(home.IsDefault);
        Assert.False(work.IsDefault);
        Assert.Equal(["Home", "Work"], (await data.GetUserCalendarsAsync("7")).Select(c => c.Name));
        // Another owner id gets null rather than the calendar, so reads are scoped to the owner.
        Assert.Null(await data.GetCalendarAsync(work.Id.ToString(), "8"));

        // The update is checked through a fresh read: the name changes and ModifiedOnUtc is set.
        Assert.True(await data.UpdateCalendarAsync(work.Id.ToString(), "7", new CalendarModel { Name = "Office", Color = "#000" }));
        var office = await data.GetCalendarAsync(work.Id.ToString(), "7");
        Assert.Equal("Office", office.Name);
        Assert.NotNull(office.ModifiedOnUtc);

        // An event is put in the calendar about to be deleted, so the test can see that the
        // deletion takes the event with it.
        await data.CreateCalendarEventAsync(work.Id.ToString(), "7", Event("standup", At(10, 9)));
        // A delete by the wrong owner returns false and leaves the calendar, so the real owner's
        // delete still has something to remove.
        Assert.False(await data.DeleteCalendarAsync(work.Id.ToString(), "8"));
        Assert.True(await data.DeleteCalendarAsync(work.Id.ToString(), "7"));
        Assert.Equal(["Home"], (await data.GetUserCalendarsAsync("7")).Select(c => c.Name));
        // Counts events straight from the MongoDB query by calendar id rather than through the
        // service, so the cascade is checked in storage itself.
        Assert.Equal(0, await db.GetQuery<CalendarEvent>().Where(e => e.CalendarId == work.Id).CountAsync());
        Assert.False(await data.DeleteCalendarAsync(home.Id.ToString(), "7")); // the only, default calendar stays
    }

    [Fact]
    public async Task Events_create_get_update_delete_and_filter_by_time_range()
    {
        var (app, data, service, _, _) = await StartAsync();
        await using var _ = app;
        var calendar = (await data.CreateCalendarAsync("7", "Home")).Id.ToString();

        var early = await data.CreateCalendarEventAsync(calendar, "7", Event("early", At(10, 8)));
        var late = await data.CreateCalendarEventAsync(calendar, "7", Event("late", At(10, 14)));
        // Owner "8" cannot add to owner "7"'s calendar; the call returns null instead of throwing.
        Assert.Null(await data.CreateCalendarEventAsync(calendar, "8", Event("intruder", At(10, 9))));
        Assert.Equal("early", (await data.GetCalendarEventAsync(early.Id.ToString(), "7")).Title);
        Assert.Null(await data.GetCalendarEventAsync(early.Id.ToString(), "8"));

        // The update takes title and start from a new event object: 08:00 moves to 07:00 and the
        // end to 08:00, which the range checks below rely on.
        var changed = Event("early call", At(10, 7));
        Assert.True(await data.UpdateCalendarEventAsync(early.Id.ToString(), "7", changed));
        var stored = await data.GetCalendarEventAsync(early.Id.ToString(), "7");
        Assert.Equal(("early call", At(10, 7)), (stored.Title, stored.StartDate));
        Assert.NotNull(stored.ModifiedOnUtc);

        // a range takes the events that overlap it, through both services
        Assert.Equal(["late"], (await data.GetCalendarEventsInRangeAsync(calendar, "7", At(10, 14, 30), At(10, 20))).Select(e => e.Title));
        // "early call" now runs 07:00 to 08:00, so it overlaps 06:00 to 08:00. "late" runs 14:00
        // to 15:00, so it falls outside that window but partly overlaps the 14:30 to 20:00 range
        // above.
        Assert.Equal(["early call"], (await service.GetEventsAsync(long.Parse(calendar), At(10, 6), At(10, 8))).Select(e => e.Title));
        // Without a range, GetEventsAsync returns both events of the calendar.
        Assert.Equal(2, (await service.GetEventsAsync(long.Parse(calendar))).Count);

        // Owner "8" fails to delete "late", which leaves it for owner "7" to remove. After that,
        // only the updated event is listed.
        Assert.False(await data.DeleteCalendarEventAsync(late.Id.ToString(), "8"));
        Assert.True(await data.DeleteCalendarEventAsync(late.Id.ToString(), "7"));
        Assert.Equal(["early call"], (await data.GetCalendarEventsAsync(calendar, "7")).Select(e => e.Title));
    }

    [Fact]
    public async Task Events_move_copy_search_and_by_category_by_long_ids()
    {
        var (app, _, service, _, _) = await StartAsync();
        await using var _ = app;
        Assert.Same(service, app.Services.GetRequiredService<ICalDavService>()); // registered as itself, one instance
        // Calendar ids come back as DbObjectId, and Id turns them into the long ids that the
        // service calls below take.
        var home = Id((await service.CreateCalendarAsync(7, "Home")).Id);
        var work = Id((await service.CreateCalendarAsync(7, "Work")).Id);
        Assert.Equal(["Home", "Work"], (await service.GetCalendarsAsync(7)).Select(c => c.Name));

        // "Review" holds "Budget" only in its location and "Maths" holds "budget" only in its
        // description. The search for "BUDGET" therefore finds both, so it ignores case and looks
        // beyond the title. By category, "Work" finds "Review" but not "Homework", so that match
        // is not a case-insensitive substring test.
        var review = await service.CreateEventAsync(home, new CalendarEvent { Title = "Review", Location = "Budget room", Categories = "Work, Finance", StartDate = At(10, 9), EndDate = At(10, 10) });
        await service.CreateEventAsync(home, new CalendarEvent { Title = "Maths", Description = "budget of time", Categories = "Homework", StartDate = At(10, 16), EndDate = At(10, 17) });
        // No Uid was given when creating, yet the stored event has a non-empty one, so the service
        // fills it in.
        Assert.NotEmpty((await service.GetEventAsync(Id(review.Id)))!.Uid!);

        Assert.Equal(["Review", "Maths"], (await service.SearchEventsAsync(home, "BUDGET")).Select(e => e.Title));
        Assert.Equal(["Review"], (await service.GetEventsByCategoryAsync(home, "Work")).Select(e => e.Title));

        // Taking the time one second before the move leaves room for clock resolution when
        // checking that the move set ModifiedOnUtc.
        var before = DateTime.UtcNow.AddSeconds(-1);
        Assert.True(await service.MoveEventAsync(Id(review.Id), work));
        var moved = (await service.GetEventAsync(Id(review.Id)))!;
        Assert.Equal(work, Id(moved.CalendarId));
        Assert.True(moved.ModifiedOnUtc > before);

        // Copy leaves the original in "Work" and adds a new event with a different id to "Home",
        // keeping its location and start.
        Assert.True(await service.CopyEventAsync(Id(review.Id), home));
        var copy = Assert.Single(await service.GetEventsAsync(home), e => e.Title == "Review");
        Assert.NotEqual(review.Id, copy.Id);
        Assert.Equal(("Budget room", At(10, 9)), (copy.Location, copy.StartDate));
        // "Work" still holds only the moved event, so the copy did not touch it.
        Assert.Single(await service.GetEventsAsync(work));
    }

    [Fact]
    public async Task Free_busy_leaves_out_cancelled_and_transparent_events_and_slots_follow_the_events()
    {
        var (app, _, service, _, _) = await StartAsync();
        await using var _ = app;
        // All the events below fall on 10 March: busy 09 to 10, cancelled 11 to 12, transparent 13
        // to 14. The weekly one starts 3 March 15 to 16 and recurs on 10 and 17 March.
        var calendar = Id((await service.CreateCalendarAsync(7, "Home")).Id);
        await service.CreateEventAsync(calendar, Event("busy", At(10, 9)));
        var cancelled = Event("cancelled", At(10, 11));
        cancelled.Status = EventStatus.Cancelled;
        await service.CreateEventAsync(calendar, cancelled);
        var transparent = Event("transparent", At(10, 13));
        transparent.Transparency = "TRANSPARENT";
        await service.CreateEventAsync(calendar, transparent);
        var weekly = Event("weekly", At(3, 15));
        weekly.RecurrenceRule = "FREQ=WEEKLY";
        await service.CreateEventAsync(calendar, weekly);

        // Over 10 March only 09 to 10 and the weekly occurrence at 15 to 16 count as busy. The
        // periods are sorted before comparing, because the test does not rely on their order.
        var freeBusy = await service.GetFreeBusyAsync(7, At(10, 0), At(11, 0));
        Assert.Equal([(At(10, 9), At(10, 10)), (At(10, 15), At(10, 16))], freeBusy.BusyPeriods.Select(p => (p.StartDate, p.EndDate)).Order());
        // 15:30 to 16:00 on 17 March lies inside the 15:00 to 16:00 occurrence, which is generated
        // from the rule rather than stored.
        Assert.False(await service.IsTimeSlotAvailableAsync(7, At(17, 15, 30), At(17, 16))); // the weekly event's third week
        // Owner 8 has no calendars, so its single result carries no busy periods.
        Assert.Empty((await service.GetMultipleFreeBusyAsync([8], At(10, 0), At(11, 0)))[0].BusyPeriods);

        // 09:30 to 10:30 overlaps the 09 to 10 event. 10 to 11 only touches its end and counts as
        // free.
        Assert.False(await service.IsTimeSlotAvailableAsync(7, At(10, 9, 30), At(10, 10, 30)));
        Assert.True(await service.IsTimeSlotAvailableAsync(7, At(10, 10), At(10, 11)));
    }

    [Fact]
    public async Task ICalendar_round_trip_keeps_alarms_recurrence_all_day_and_reads_time_zones()
    {
        var (app, _, _, format, _) = await StartAsync();
        await using var _ = app;
        var weekly = Event("weekly", At(3, 9));
        weekly.Uid = "weekly@test";
        weekly.RecurrenceRule = "FREQ=WEEKLY;COUNT=3";
        // COUNT and an end date are both set, so the export can be checked for writing the rule
        // with COUNT alone.
        weekly.RecurrenceEndDate = At(31, 0);
        weekly.Visibility = EventVisibility.Confidential;
        // Minus 90 minutes is written as TRIGGER:-PT90M, the iCalendar duration form.
        weekly.Alarms = [new EventAlarm { Trigger = TimeSpan.FromMinutes(-90), Description = "soon" }];
        // An all-day event from 5 to 6 March, which is exported as a DATE value without a time.
        var holiday = new CalendarEvent { Uid = "holiday@test", Title = "holiday", StartDate = At(5, 0), EndDate = At(6, 0), IsAllDay = true };

        var text = await format.ConvertToICalendarAsync(new CalendarModel { Name = "Home" }, [weekly, holiday]);
        Assert.Contains("TRIGGER:-PT90M", text);
        Assert.Contains("RRULE:FREQ=WEEKLY;COUNT=3\r\n", text); // no UNTIL beside COUNT
        Assert.Contains("DTSTART;VALUE=DATE:20250305", text);

        // Reading the exported text back gives the events in the same order, keeping rule,
        // visibility, start, alarm and all-day flag.
        var back = await format.ParseICalendarEventsAsync(text);
        Assert.Equal(["weekly@test", "holiday@test"], back.Select(e => e.Uid));
        Assert.Equal(("FREQ=WEEKLY;COUNT=3", EventVisibility.Confidential, At(3, 9)), (back[0].RecurrenceRule, back[0].Visibility, back[0].StartDate));
        Assert.Equal(("soon", TimeSpan.FromMinutes(-90)), (Assert.Single(back[0].Alarms).Description, back[0].Alarms[0].Trigger));
        Assert.True(back[1].IsAllDay);
        Assert.Equal(At(5, 0), back[1].StartDate);
        Assert.True((await format.ValidateICalendarAsync(text)).IsValid);

        // The start is given as 09:00 in a TZID zone, and the expected 08:00 UTC shows that parsed
        // zoned times are converted to UTC.
        var zoned = await format.ParseICalendarEventAsync("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\nBEGIN:VEVENT\r\nUID:z@test\r\nDTSTAMP:20250101T000000Z\r\n" +
                                                          "DTSTART;TZID=Europe/Berlin:20250310T090000\r\nDTEND;TZID=Europe/Berlin:20250310T100000\r\nSUMMARY:zoned\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
        Assert.Equal((At(10, 8), At(10, 9)), (zoned.StartDate, zoned.EndDate));
        // This event has no DTEND, so the parser must derive the end.
        var lasting = await format.ParseICalendarEventAsync("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\nBEGIN:VEVENT\r\nUID:d@test\r\nDTSTAMP:20250101T000000Z\r\n" +
                                                            "DTSTART:20250310T090000Z\r\nDURATION:PT2H\r\nSUMMARY:lasting\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
        Assert.Equal(At(10, 11), lasting.EndDate); // DTSTART plus DURATION
    }

    [Fact]
    public async Task Recurring_event_expands_over_a_window()
    {
        var (app, _, _, format, _) = await StartAsync();
        await using var _ = app;
        var weekly = Event("weekly", At(3, 9));
        weekly.RecurrenceRule = "FREQ=WEEKLY;COUNT=3";

        // The 1 to 31 March window holds all three COUNT=3 occurrences: 3, 10 and 17 March, each
        // 09 to 10, keeping the one-hour length and the title.
        var all = await format.ExpandRecurringEventAsync(weekly, At(1, 0), At(31, 0));
        Assert.Equal([(At(3, 9), At(3, 10)), (At(10, 9), At(10, 10)), (At(17, 9), At(17, 10))], all.Select(e => (e.StartDate, e.EndDate)));
        Assert.All(all, e => Assert.Equal("weekly", e.Title));
        // The 9 to 12 March window yields only the 10 March occurrence; occurrences outside the
        // window are dropped.
        Assert.Equal([At(10, 9)], (await format.ExpandRecurringEventAsync(weekly, At(9, 0), At(12, 0))).Select(e => e.StartDate));

        // A daily rule with no COUNT stops at RecurrenceEndDate 5 March 09:00 and yields 3, 4 and
        // 5 March. An occurrence starting exactly at the end date is therefore kept.
        weekly.RecurrenceRule = "FREQ=DAILY";
        weekly.RecurrenceEndDate = At(5, 9);
        Assert.Equal([At(3, 9), At(4, 9), At(5, 9)], (await format.ExpandRecurringEventAsync(weekly, At(1, 0), At(31, 0))).Select(e => e.StartDate));
    }

    [Fact]
    public async Task ETag_stays_the_same_until_an_update()
    {
        var (app, data, _, format, _) = await StartAsync();
        await using var _ = app;
        var calendarId = (await data.CreateCalendarAsync("7", "Home")).Id.ToString();
        var first = await data.CreateCalendarEventAsync(calendarId, "7", Event("one", At(10, 9)));
        await data.CreateCalendarEventAsync(calendarId, "7", Event("two", At(10, 11)));
        // Re-reads the calendar and its events on each call, so any stored change reaches the ETag
        // computation.
        async Task<string> ETag() => await format.GenerateETagAsync(await data.GetCalendarAsync(calendarId, "7"), await data.GetCalendarEventsAsync(calendarId, "7"));

        var etag = await ETag();
        // Two calls with nothing changed in between must agree, so the ETag depends only on the
        // data.
        Assert.Equal(etag, await ETag());
        // Changing an event changes the ETag, and renaming the calendar changes it again with no
        // event touched.
        Assert.True(await data.UpdateCalendarEventAsync(first.Id.ToString(), "7", Event("one, moved", At(10, 8))));
        var afterEvent = await ETag();
        Assert.NotEqual(etag, afterEvent);
        Assert.True(await data.UpdateCalendarAsync(calendarId, "7", new CalendarModel { Name = "House" }));
        Assert.NotEqual(afterEvent, await ETag());
    }

    [Fact]
    public async Task Free_busy_text_gives_one_period_per_entry()
    {
        var (app, _, _, format, _) = await StartAsync();
        await using var _ = app;

        // Generates free/busy over 10 March from "a" 09 to 10 and "b" 13 to 15. Parsing it back
        // gives exactly those two periods, one per event.
        var text = await format.GenerateFreeBusyAsync("7", At(10, 0), At(11, 0), [Event("a", At(10, 9)), Event("b", At(10, 13), 2)]);
        var parsed = await format.ParseFreeBusyAsync(text);
        Assert.Equal((At(10, 0), At(11, 0)), (parsed.StartDate, parsed.EndDate));
        Assert.Equal([(At(10, 9), At(10, 10)), (At(10, 13), At(10, 15))], parsed.BusyPeriods.Select(p => (p.StartDate, p.EndDate)));

        // In this VFREEBUSY, the first FREEBUSY line holds two periods: 09:00 plus PT30M as start
        // and duration, then 10:00 to 11:00 as start and end. The second line is marked
        // BUSY-TENTATIVE.
        parsed = await format.ParseFreeBusyAsync("BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\nBEGIN:VFREEBUSY\r\nUID:f@test\r\nDTSTAMP:20250101T000000Z\r\n" +
                                                 "DTSTART:20250310T000000Z\r\nDTEND:20250311T000000Z\r\nFREEBUSY:20250310T090000Z/PT30M,20250310T100000Z/20250310T110000Z\r\n" +
                                                 "FREEBUSY;FBTYPE=BUSY-TENTATIVE:20250310T150000Z/20250310T160000Z\r\nEND:VFREEBUSY\r\nEND:VCALENDAR\r\n");
        // Comma-separated periods become separate entries, 09:00 plus 30 minutes ends at 09:30,
        // and the status is Busy without FBTYPE and BusyTentative with it.
        Assert.Equal([(At(10, 9), At(10, 9, 30), BusyStatus.Busy), (At(10, 10), At(10, 11), BusyStatus.Busy), (At(10, 15), At(10, 16), BusyStatus.BusyTentative)],
            parsed.BusyPeriods.Select(p => (p.StartDate, p.EndDate, p.Status)));
    }

    [Fact]
    public async Task Hand_written_export_and_import_round_trip_an_event()
    {
        var (app, data, _, _, _) = await StartAsync();
        await using var _ = app;
        var home = (await data.CreateCalendarAsync("7", "Home")).Id.ToString();
        var copy = (await data.CreateCalendarAsync("7", "Copy")).Id.ToString();
        // The semicolon in the title and the comma and newline in the description test text
        // escaping on export.
        await data.CreateCalendarEventAsync(home, "7", new CalendarEvent { Uid = "lunch@test", Title = "Lunch; team", Description = "bring food, drinks\nand plates",
            Location = "Park", StartDate = At(10, 12), EndDate = At(10, 13) });

        var text = await data.GetCalendarAsICalendarAsync(home, "7");
        // Semicolons, commas and newlines in text values are written with a backslash, as
        // iCalendar TEXT escaping requires.
        Assert.Contains("SUMMARY:Lunch\\; team", text);
        Assert.Contains("DESCRIPTION:bring food\\, drinks\\nand plates", text);
        Assert.Contains("DTSTAMP:", text);
        // After carriage returns are stripped, no blank line remains, so the export writes no
        // empty content lines.
        Assert.DoesNotContain("\n\n", text.Replace("\r", ""));
        // Importing the export into a second calendar restores the unescaped text and the same UTC
        // times.
        var imported = await data.CreateEventFromICalendarAsync(copy, "7", text);
        Assert.Equal(("lunch@test", "Lunch; team", "bring food, drinks\nand plates", "Park", At(10, 12), At(10, 13)),
            (imported.Uid, imported.Title, imported.Description, imported.Location, imported.StartDate, imported.EndDate));

        // folded lines, an alarm's own DESCRIPTION and start / end times in a time zone
        imported = await data.CreateEventFromICalendarAsync(copy, "7", "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nBEGIN:VEVENT\r\nUID:z@test\r\nSUMMARY:zoned\r\n" +
            "DESCRIPTION:the event's own\r\n  text\r\nDTSTART;TZID=Europe/Berlin:20250310T090000\r\nDTEND;TZID=Europe/Berlin:20250310T100000\r\n" +
            "BEGIN:VALARM\r\nACTION:DISPLAY\r\nDESCRIPTION:reminder\r\nTRIGGER:-PT15M\r\nEND:VALARM\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n");
        // The folded DESCRIPTION continues on a line starting with two spaces. Unfolding drops the
        // CRLF and one space, so "own" and " text" join as "the event's own text". The alarm's
        // DESCRIPTION does not replace the event's, and 09:00 and 10:00 in the zone become 08:00
        // and 09:00 UTC.
        Assert.Equal(("the event's own text", At(10, 8), At(10, 9)), (imported.Description, imported.StartDate, imported.EndDate));
        // Both imports landed in the "Copy" calendar.
        Assert.Equal(2, (await data.GetCalendarEventsAsync(copy, "7")).Count);
    }
}
