/*
 * Drives calendar storage through ICalDavWebDavService as code calls rather than HTTP, checking
 * hrefs, properties and the DAV:multistatus XML that ToXml produces. Each test starts its own
 * application with IMAP off, empties the calendar and calendar_event collections, and works under
 * a newly generated user id, so no earlier data reaches it. SeedAsync creates a calendar and PUTs
 * one event into it, giving the hrefs the rest of a test uses; Query and Multiget build the REPORT
 * bodies. The tests make, read, change, query and delete calendars and events, and the last one
 * repeats these calls as a second user to check they are refused.
 */
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using TorroZo.Data.Repositories;
using TorroZo.Restme.MongoDb.DataTypes;
using TorroZo.Services.Obelisk.CalDav;
using TorroZo.Services.Obelisk.WebDav;
using Xunit;

namespace TorroZo.Services.Tests;

/// <summary>
/// WebDAV / CalDAV reached from code (CalDavWebDavService over CalDavService and CalDavDataService): answers are
/// MultiStatusResponse written as DAV:multistatus XML; paths /caldav/users/{userId}/{calendar}/{eventId}.ics
/// </summary>
[Collection("db")]
public class WebDavTests
{
    /// <summary>
    /// D and C qualify element names in the XML answers and in property names: DAV for generic
    /// WebDAV names, the CalDAV namespace for calendar ones.
    /// </summary>
    private static readonly XNamespace D = "DAV:", C = "urn:ietf:params:xml:ns:caldav";

    /// <summary>
    /// One event from 09:00 to 09:30 UTC on 10 January 2025, with lines ended by CRLF; the
    /// time-range tests are built around those two instants.
    /// </summary>
    private const string Standup = "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\nBEGIN:VEVENT\r\nUID:standup-1\r\nSUMMARY:Standup\r\n" +
                                   "DTSTART:20250110T090000Z\r\nDTEND:20250110T093000Z\r\nEND:VEVENT\r\nEND:VCALENDAR\r\n";

    /// <summary>
    /// Collections are dropped after the app is built, since the DbCentre comes from its services;
    /// the caller owns the returned app and must dispose it.
    /// </summary>
    private static async Task<(WebApplication App, ICalDavWebDavService Dav)> StartAsync()
    {
        var app = TestHost.Build("--MailServer:Imap:Enabled=false");
        var db = app.Services.GetRequiredService<DbCentre>();
        foreach (var collection in new[] { "calendar", "calendar_event" })
            await db.Database.DropCollectionAsync(collection);
        return (app, app.Services.GetRequiredService<ICalDavWebDavService>());
    }

    /// <summary>
    /// Request bodies are passed as UTF-8 streams, the form in which the service reads them.
    /// </summary>
    private static Stream Body(string text) => new MemoryStream(Encoding.UTF8.GetBytes(text));

    /// <summary>MKCALENDAR "work" in the user's home and PUT the stand-up there; gives the calendar and event hrefs</summary>
    private static async Task<(string Calendar, string Event)> SeedAsync(ICalDavWebDavService dav, string user)
    {
        // "work/" is appended directly, so the home href returned here ends in a slash.
        var home = await dav.GetCalendarHomeAsync(user);
        Assert.True(await dav.CreateCollectionAsync(home + "work/", user, WebDavResourceType.Calendar));
        Assert.True(await dav.PutResourceAsync(home + "work/new.ics", Body(Standup), "text/calendar", user));
        // Depth 2 from the home lists home, calendar and event in that order; the indexes below
        // rely on that order and on the fresh user having no other calendar.
        var listing = await dav.PropFindAsync(home, new PropFindRequest { Depth = 2 }, user);
        return (listing.Resources[1].Href, listing.Resources[2].Href);
    }

    /// <summary>
    /// Asks for the etag and calendar data of VEVENTs in a time range; with end null the end
    /// attribute is left out, giving a range open from start onward.
    /// </summary>
    private static XDocument Query(string start, string? end = null) => XDocument.Parse(
        $"<C:calendar-query xmlns:D='DAV:' xmlns:C='{C}'><D:prop><D:getetag/><C:calendar-data/></D:prop><C:filter><C:comp-filter name='VCALENDAR'>" +
        $"<C:comp-filter name='VEVENT'><C:time-range start='{start}'{(end == null ? "" : $" end='{end}'")}/></C:comp-filter></C:comp-filter></C:filter></C:calendar-query>");

    /// <summary>
    /// Fetches one event by its href, independent of which calendar the report is run against.
    /// </summary>
    private static XDocument Multiget(string href) => XDocument.Parse(
        $"<C:calendar-multiget xmlns:D='DAV:' xmlns:C='{C}'><D:prop><D:getetag/><C:calendar-data/></D:prop><D:href>{href}</D:href></C:calendar-multiget>");

    [Fact]
    public async Task Calendar_is_made_filled_listed_patched_queried_and_emptied()
    {
        var (app, dav) = await StartAsync();
        // await using disposes the app at the end of the test, also when an assertion throws.
        await using var _ = app;
        var ann = DbObjectId.NewId().ToString();
        var (calendar, eventHref) = await SeedAsync(dav, ann);
        // The stored calendar is addressed by a numeric id segment, not by the name "work" it was
        // created under.
        Assert.Matches($"^/caldav/users/{ann}/\\d+/$", calendar);
        Assert.Equal($"{calendar}new.ics", eventHref); // the name it was PUT under

        var propFind = await dav.ParseXmlRequestAsync<PropFindRequest>(Body("<D:propfind xmlns:D='DAV:'><D:prop><D:displayname/><D:resourcetype/><D:getetag/><D:getlastmodified/></D:prop></D:propfind>"));
        // Depth is set after parsing; with 1 the answer holds the calendar and its direct members.
        propFind!.Depth = 1;
        var xml = (await dav.PropFindAsync(calendar, propFind, ann)).ToXml();
        var responses = xml.Root!.Elements(D + "response").ToList();
        // The calendar comes first, then its event.
        Assert.Equal(new[] { calendar, eventHref }, responses.Select(r => r.Element(D + "href")!.Value));
        var resourceType = responses[0].Descendants(D + "resourcetype").Single();
        // A calendar reports both DAV:collection and CalDAV calendar as its resource type, in that
        // order.
        Assert.Equal(new[] { D + "collection", C + "calendar" }, resourceType.Elements().Select(e => e.Name));
        Assert.Equal("work", responses[0].Descendants(D + "displayname").Single().Value);
        Assert.StartsWith("\"", responses[1].Descendants(D + "getetag").Single().Value);
        // The event has no last-modified value, so that property comes back in a propstat whose
        // status is 404; Parent twice climbs from the property through prop to propstat.
        Assert.Equal("HTTP/1.1 404 Not Found", responses[1].Descendants(D + "getlastmodified").Single().Parent!.Parent!.Element(D + "status")!.Value);

        var patch = await dav.ParseXmlRequestAsync<PropPatchRequest>(Body("<D:propertyupdate xmlns:D='DAV:'><D:set><D:prop><D:displayname>Work</D:displayname></D:prop></D:set></D:propertyupdate>"));
        // Setting one property answers with one resource holding one property whose status is OK.
        Assert.Equal(WebDavPropertyStatus.OK, (await dav.PropPatchAsync(calendar, patch!, ann)).Resources.Single().Properties.Single().Status);
        // A Prop request naming only displayname returns just that property, now with the patched
        // value.
        var names = await dav.PropFindAsync(calendar, new PropFindRequest { Type = PropFindType.Prop, Properties = { D + "displayname" } }, ann);
        Assert.Equal("Work", names.Resources.Single().Properties.Single().Value);
        await dav.PropPatchAsync(calendar, new PropPatchRequest { Updates = { new PropertyUpdate { Name = C + "calendar-description", Value = "Team things" } } }, ann);
        // An empty PropFindRequest returns all properties, among them the CalDAV description set
        // by the directly built PropPatchRequest above.
        var descriptions = (await dav.PropFindAsync(calendar, new PropFindRequest(), ann)).Resources.Single().Properties.Where(p => p.Name == C + "calendar-description");
        Assert.Equal(["Team things"], descriptions.Select(p => p.Value));

        var resource = await dav.GetResourceAsync(eventHref, ann);
        Assert.Contains("SUMMARY:Standup", resource!.Content);
        Assert.Equal("text/calendar", resource.ContentType);
        // The calendar is also found by its name in the path, and a GET of it yields the whole
        // calendar as iCalendar text carrying the name it was created with.
        Assert.Contains("X-WR-CALNAME:work", (await dav.GetResourceAsync($"/caldav/users/{ann}/work/", ann))!.Content);
        // Making a calendar where one of that name already exists fails.
        Assert.False(await dav.CreateCollectionAsync($"/caldav/users/{ann}/work/", ann, WebDavResourceType.Calendar));
        // A second PUT to the same href replaces the event, changing its summary to Retro.
        Assert.True(await dav.PutResourceAsync(eventHref, Body(Standup.Replace("Standup", "Retro")), "text/calendar", ann));
        Assert.Contains("SUMMARY:Retro", (await dav.GetResourceAsync(eventHref, ann))!.Content);

        // A one-day range around 10 January matches the single event and returns its calendar
        // data.
        var hit = await dav.ProcessCalendarReportAsync(calendar, Query("20250110T000000Z", "20250111T000000Z"), ann);
        Assert.Equal(eventHref, hit.Resources.Single().Href);
        Assert.Contains("SUMMARY:Retro", hit.ToXml().Descendants(C + "calendar-data").Single().Value);
        // February lies wholly after the event, so nothing is returned.
        Assert.Empty((await dav.ProcessCalendarReportAsync(calendar, Query("20250201T000000Z", "20250301T000000Z"), ann)).Resources);
        // A multiget returns the event with its calendar-data among the requested properties.
        var multiget = await dav.ProcessCalendarReportAsync(calendar, Multiget(eventHref), ann);
        Assert.Contains("SUMMARY:Retro", multiget.Resources.Single().Properties.Single(p => p.Name == C + "calendar-data").Value);

        Assert.True(await dav.DeleteResourceAsync(eventHref, ann));
        Assert.Null(await dav.GetResourceAsync(eventHref, ann));
        // After the delete, a Depth 1 listing holds only the calendar itself.
        Assert.Single((await dav.PropFindAsync(calendar, new PropFindRequest { Depth = 1 }, ann)).Resources);
    }

    [Fact]
    public async Task Put_events_are_read_whole_kept_at_their_url_and_recurring_ones_found_in_ranges()
    {
        var (app, dav) = await StartAsync();
        await using var _ = app;
        var ann = DbObjectId.NewId().ToString();
        // Unlike SeedAsync, the calendar href is kept as built from the name, and later PUTs and
        // GETs use that form.
        var calendar = await dav.GetCalendarHomeAsync(ann) + "work/";
        Assert.True(await dav.CreateCollectionAsync(calendar, ann, WebDavResourceType.Calendar));
        // Wraps a VEVENT body in a calendar with a fixed DTSTAMP; the body passed in must end with
        // CRLF.
        string Vcalendar(string vevent) => $"BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//test//EN\r\nBEGIN:VEVENT\r\nDTSTAMP:20250101T000000Z\r\n{vevent}END:VEVENT\r\nEND:VCALENDAR\r\n";
        // Mondays 6, 13, 20 and 27 January 2025 from 10:00 to 11:00 UTC, since COUNT=4 stops after
        // the fourth; it also carries categories and a 15-minute alarm.
        var weekly = Vcalendar("UID:weekly-1\r\nSUMMARY:Weekly\r\nCATEGORIES:Work,Team\r\nDTSTART:20250106T100000Z\r\nDTEND:20250106T110000Z\r\n" +
                               "RRULE:FREQ=WEEKLY;COUNT=4\r\nBEGIN:VALARM\r\nACTION:DISPLAY\r\nDESCRIPTION:soon\r\nTRIGGER:-PT15M\r\nEND:VALARM\r\n");
        Assert.True(await dav.PutResourceAsync(calendar + "weekly-1.ics", Body(weekly), "text/calendar", ann));
        // An all-day event on 22 January, PUT under a name with an escaped space.
        Assert.True(await dav.PutResourceAsync(calendar + "day%20off.ics", Body(Vcalendar("UID:off-1\r\nSUMMARY:Off\r\nDTSTART;VALUE=DATE:20250122\r\nDTEND;VALUE=DATE:20250123\r\n")), "text/calendar", ann));
        // Text that is not iCalendar is refused and nothing is stored.
        Assert.False(await dav.PutResourceAsync(calendar + "junk.ics", Body("hello"), "text/calendar", ann));

        // found at the URL it was PUT to; a second PUT there updates it
        var stored = (await dav.GetResourceAsync(calendar + "weekly-1.ics", ann))!.Content;
        // The stored event keeps its rule, categories and alarm as sent.
        Assert.Contains("RRULE:FREQ=WEEKLY;COUNT=4", stored);
        Assert.Contains("CATEGORIES:Work,Team", stored);
        Assert.Contains("TRIGGER:-PT15M", stored);
        Assert.True(await dav.PutResourceAsync(calendar + "weekly-1.ics", Body(weekly.Replace("Weekly", "Sync")), "text/calendar", ann));
        Assert.Null(await dav.GetResourceAsync(calendar + "junk.ics", ann));
        var listing = await dav.PropFindAsync(calendar, new PropFindRequest { Depth = 1 }, ann);
        // The listing gives the calendar, then each event at the href it was PUT under, escaped
        // name included.
        Assert.Equal([calendar, calendar + "weekly-1.ics", calendar + "day%20off.ics"], listing.Resources.Select(r => r.Href));

        // the calendar as the format service writes it: CRLF, the rule, the all-day date
        var whole = (await dav.GetResourceAsync(calendar, ann))!.Content!;
        Assert.Contains("SUMMARY:Sync\r\n", whole);
        Assert.Contains("RRULE:FREQ=WEEKLY;COUNT=4", whole);
        Assert.Contains("DTSTART;VALUE=DATE:20250122", whole);
        // Removing every CRLF leaves no newline, so no line ends in a bare LF.
        Assert.DoesNotContain("\n", whole.Replace("\r\n", ""));

        // the third week of the weekly event; past an open start, its fourth; none after its last
        Assert.Equal([calendar + "weekly-1.ics"], (await dav.ProcessCalendarReportAsync(calendar, Query("20250120T093000Z", "20250120T103000Z"), ann)).Resources.Select(r => r.Href));
        // With only a start of 25 January, the fourth occurrence on 27 January still matches.
        Assert.Equal([calendar + "weekly-1.ics"], (await dav.ProcessCalendarReportAsync(calendar, Query("20250125T000000Z"), ann)).Resources.Select(r => r.Href));
        // From 1 February no occurrence remains, the last having been on 27 January.
        Assert.Empty((await dav.ProcessCalendarReportAsync(calendar, Query("20250201T000000Z"), ann)).Resources);

        Assert.True(await dav.DeleteResourceAsync(calendar + "weekly-1.ics", ann));
        Assert.Null(await dav.GetResourceAsync(calendar + "weekly-1.ics", ann));
    }

    [Fact]
    public async Task Time_ranges_are_read_in_caldav_form_open_ended_too()
    {
        var (app, dav) = await StartAsync();
        await using var _ = app;
        var ann = DbObjectId.NewId().ToString();
        var (calendar, eventHref) = await SeedAsync(dav, ann);

        // A start of 09:15 falls inside 09:00–09:30, so the event matches.
        Assert.Single((await dav.ProcessCalendarReportAsync(calendar, Query("20250110T091500Z"), ann)).Resources);
        // A start equal to the event's 09:30 end excludes it, so the end instant counts as outside
        // the event.
        Assert.Empty((await dav.ProcessCalendarReportAsync(calendar, Query("20250110T093000Z"), ann)).Resources);
        // A range ending exactly at the event's 09:00 start does not match either.
        Assert.Empty((await dav.ProcessCalendarReportAsync(calendar, Query("20250101T000000Z", "20250110T090000Z"), ann)).Resources);

        // A free-busy query answers with one resource whose single property holds the result data.
        var freeBusy = await dav.ProcessCalendarReportAsync(calendar, XDocument.Parse(
            $"<C:free-busy-query xmlns:C='{C}'><C:time-range start='20250110T000000Z' end='20250111T000000Z'/></C:free-busy-query>"), ann);
        var data = freeBusy.Resources.Single().Properties.Single().Value;
        // The answer carries the queried bounds as its DTSTART and DTEND.
        Assert.Contains("DTSTART:20250110T000000Z", data);
        Assert.Contains("DTEND:20250111T000000Z", data);
    }

    [Fact]
    public async Task Another_users_calendar_is_not_reachable()
    {
        var (app, dav) = await StartAsync();
        await using var _ = app;
        // Two fresh ids, of which only ann owns a calendar.
        string ann = DbObjectId.NewId().ToString(), bob = DbObjectId.NewId().ToString();
        var (calendar, eventHref) = await SeedAsync(dav, ann);
        // The last segment of ann's calendar href, its numeric id.
        var calendarId = calendar.TrimEnd('/').Split('/').Last();
        // Ann's calendar id placed under bob's path, to check that the id alone does not reach her
        // calendar.
        var bobsPath = $"/caldav/users/{bob}/{calendarId}/";

        // Bob reading ann's path gets no resources at all, not even a 404 entry.
        Assert.Empty((await dav.PropFindAsync(calendar, new PropFindRequest { Depth = 1 }, bob)).Resources);
        Assert.Empty((await dav.PropFindAsync(bobsPath, new PropFindRequest(), bob)).Resources);
        // A patch from bob answers with no resources and changes nothing.
        Assert.Empty((await dav.PropPatchAsync(calendar, new PropPatchRequest { Updates = { new PropertyUpdate { Value = "mine" } } }, bob)).Resources);
        Assert.Null(await dav.GetResourceAsync(eventHref, bob));
        // Bob's PUTs fail both through ann's path and through his own path carrying her id.
        Assert.False(await dav.PutResourceAsync(calendar + "x.ics", Body(Standup), "text/calendar", bob));
        Assert.False(await dav.PutResourceAsync(bobsPath + "x.ics", Body(Standup), "text/calendar", bob));
        Assert.False(await dav.DeleteResourceAsync(eventHref, bob));
        // Bob may not make a calendar in ann's home.
        Assert.False(await dav.CreateCollectionAsync($"/caldav/users/{ann}/other/", bob, WebDavResourceType.Calendar));
        // Bob's year-wide query over ann's calendar finds nothing.
        Assert.Empty((await dav.ProcessCalendarReportAsync(calendar, Query("20250101T000000Z", "20260101T000000Z"), bob)).Resources);
        // A multiget from bob's path naming ann's event still answers one resource, but with its
        // calendar-data marked NotFound.
        var stolen = (await dav.ProcessCalendarReportAsync(bobsPath, Multiget(eventHref), bob)).Resources.Single().Properties;
        Assert.Equal(WebDavPropertyStatus.NotFound, stolen.Single(p => p.Name == C + "calendar-data").Status);
        // Skip(1) drops bob's home itself, and nothing else is listed under it.
        Assert.Empty((await dav.PropFindAsync(await dav.GetCalendarHomeAsync(bob), new PropFindRequest { Depth = 1 }, bob)).Resources.Skip(1));

        // The lower ICalDavService, given bob's path with ann's calendar id and event file name,
        // finds no data and deletes nothing.
        var calDav = app.Services.GetRequiredService<ICalDavService>();
        Assert.Null(await calDav.GetCalendarDataAsync($"/caldav/users/{bob}/{calendarId}/{eventHref.Split('/').Last()}"));
        Assert.False(await calDav.DeleteEventAsync($"/caldav/users/{bob}/{calendarId}/{eventHref.Split('/').Last()}", null!));
        // Ann still reads her event, so none of bob's calls changed it.
        Assert.NotNull(await dav.GetResourceAsync(eventHref, ann));
    }
}
