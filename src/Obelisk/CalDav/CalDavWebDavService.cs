/*
 * Serves CalDAV on top of the WebDAV base service by mapping paths of the layout
 * /caldav/users/{user}/{calendar}/{event}.ics onto calendars and events held by the data service.
 * The resource, write, delete, collection and children overrides all start from ResolvePathAsync
 * and compare the path's user segment with the caller's userId before touching data. REPORT bodies
 * are sent by root element name to a calendar-query, calendar-multiget or free-busy-query handler,
 * each of which builds a MultiStatusResponse. Property values for a report are fetched one href
 * and one property at a time through GetCalendarPropertyAsync, which in turn goes through
 * GetResourceAsync. Event text comes from the CalDAV service, ETags and recurrence expansion from
 * the format service.
 */
using Microsoft.Extensions.Logging;
using TorroZo.Common.Obelisk.Calendar;
using TorroZo.Services.Obelisk.WebDav;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using CalendarModel = TorroZo.Common.Obelisk.Calendar.Calendar;

namespace TorroZo.Services.Obelisk.CalDav;

/// <summary>
/// Adds CalDAV behaviour to WebDavService by overriding resource lookup, PUT, DELETE, collection
/// creation, child listing, property listing and resource-type XML.
/// </summary>
public class CalDavWebDavService : WebDavService, ICalDavWebDavService, IWebDavService
{
    private readonly ICalDavService _calDavService;
    private readonly CalDavDataService _dataService;
    private readonly ICalDavFormatService _formatService;

    public CalDavWebDavService(
        ILogger<CalDavWebDavService> logger,
        ICalDavService calDavService,
        CalDavDataService dataService,
        ICalDavFormatService formatService)
        : base(logger)
    {
        _calDavService = calDavService;
        _dataService = dataService;
        _formatService = formatService;
    }

    /// <summary>
    /// "1", "2" and "3" are WebDAV compliance classes; the last two entries announce the CalDAV
    /// calendar-access and scheduling features.
    /// </summary>
    public override string[] GetDavCapabilities()
    {
        return new[]
        {
            "1",
            "2",
            "3",
            "calendar-access",
            "calendar-schedule"
        };
    }

    /// <summary>
    /// An empty body or an unrecognised report type yields an empty MultiStatusResponse rather than
    /// an error; exceptions from the handlers are logged with the path and rethrown unchanged.
    /// </summary>
    public virtual async Task<MultiStatusResponse> ProcessCalendarReportAsync(
        string path,
        XDocument reportRequest,
        string userId,
        CancellationToken cancellationToken = default)
    {
        _logger.LogInformation(
            "Processing CalDAV REPORT for path: {Path}, user: {UserId}",
            path, userId);

        var response = new MultiStatusResponse();

        var reportElement = reportRequest.Root;
        // Root is null for a document with no root element, so nothing can be dispatched.
        if (reportElement == null)
        {
            _logger.LogWarning("Empty REPORT request body for path: {Path}", path);
            return response;
        }

        try
        {
            XNamespace caldavNs = "urn:ietf:params:xml:ns:caldav";

            // Comparisons include the namespace, so a calendar-query element in any other
            // namespace falls through to the unknown-type branch.
            if (reportElement.Name == caldavNs + "calendar-query")
            {
                return await ProcessCalendarQuery(path, reportRequest, userId, cancellationToken);
            }
            else if (reportElement.Name == caldavNs + "calendar-multiget")
            {
                return await ProcessCalendarMultiget(path, reportRequest, userId, cancellationToken);
            }
            else if (reportElement.Name == caldavNs + "free-busy-query")
            {
                return await ProcessFreeBusyQuery(path, reportRequest, userId, cancellationToken);
            }

            _logger.LogWarning("Unknown CalDAV REPORT type: {ReportType}", reportElement.Name);
            return response;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing CalDAV REPORT for path: {Path}", path);
            throw;
        }
    }

    /// <summary>
    /// The userId is inserted as given, without escaping; the method has no await and completes
    /// synchronously.
    /// </summary>
    public virtual async Task<string> GetCalendarHomeAsync(string userId, CancellationToken cancellationToken = default)
    {
        return $"/caldav/users/{userId}/";
    }

    /// <summary>
    /// Feeds supported-calendar-component-set through GenerateCalendarComponentSetXml.
    /// </summary>
    public virtual string[] GetSupportedCalendarComponents()
    {
        return new[]
        {
            "VEVENT",
            "VTODO",
            "VJOURNAL",
            "VFREEBUSY"
        };
    }

    /// <summary>
    /// Starts from the base property list and, for calendar resources only, appends fixed CalDAV
    /// properties.
    /// </summary>
    protected override async Task<List<WebDavProperty>> GetAllPropertiesAsync(
        WebDavResource resource,
        CancellationToken cancellationToken = default)
    {
        var properties = await base.GetAllPropertiesAsync(resource, cancellationToken);

        // Add CalDAV-specific properties
        XNamespace caldavNs = "urn:ietf:params:xml:ns:caldav";
        XNamespace davNs = "DAV:";

        // Collections, event resources and other types get the base list unchanged.
        if (resource.ResourceType == WebDavResourceType.Calendar)
        {
            // fixed values only for what the resource and its set properties do not hold already
            properties.AddRange(new[]
            {
                new WebDavProperty
                {
                    // The value is XML text: one comp element per supported component, e.g. <comp
                    // name="VEVENT" xmlns="urn:ietf:params:xml:ns:caldav" />, since
                    // XElement.ToString writes the namespace on each unprefixed element.
                    Name = caldavNs + "supported-calendar-component-set",
                    Value = GenerateCalendarComponentSetXml(),
                    Status = WebDavPropertyStatus.OK
                },
                new WebDavProperty
                {
                    Name = caldavNs + "calendar-description",
                    Value = "Default Calendar",
                    Status = WebDavPropertyStatus.OK
                },
                new WebDavProperty
                {
                    Name = caldavNs + "calendar-timezone",
                    Value = GetDefaultTimezone(),
                    Status = WebDavPropertyStatus.OK
                },
                new WebDavProperty
                {
                    Name = caldavNs + "max-resource-size",
                    Value = "102400",
                    Status = WebDavPropertyStatus.OK
                },
                new WebDavProperty
                {
                    Name = caldavNs + "max-instances",
                    Value = "1000",
                    Status = WebDavPropertyStatus.OK
                }
            }.Where(fixedProperty => properties.All(p => p.Name != fixedProperty.Name)));
        }

        return properties;
    }

    /// <summary>
    /// A calendar is both a DAV collection and a CalDAV calendar, so both elements are returned
    /// back to back as one string; other types defer to the base.
    /// </summary>
    protected override string GetResourceTypeXml(WebDavResourceType resourceType)
    {
        XNamespace davNs = "DAV:";
        XNamespace caldavNs = "urn:ietf:params:xml:ns:caldav";

        if (resourceType == WebDavResourceType.Calendar)
        {
            return new XElement(davNs + "collection").ToString()
                + new XElement(caldavNs + "calendar").ToString();
        }

        return base.GetResourceTypeXml(resourceType);
    }

    /// <summary>
    /// Reads the requested property names and the filter, collects matching event hrefs, then fills
    /// each href with the requested properties.
    /// </summary>
    private async Task<MultiStatusResponse> ProcessCalendarQuery(
        string path,
        XDocument request,
        string userId,
        CancellationToken cancellationToken)
    {
        _logger.LogDebug("Processing calendar-query for path: {Path}", path);

        var response = new MultiStatusResponse();

        XNamespace caldavNs = "urn:ietf:params:xml:ns:caldav";
        XNamespace davNs = "DAV:";

        try
        {
            // Extract requested properties
            var propElement = request.Descendants(davNs + "prop").FirstOrDefault();
            // The first DAV:prop anywhere in the request is used; without one, each matching event
            // is still listed but with an empty property list.
            var requestedProps = propElement?.Elements().Select(e => e.Name).ToList() ?? new List<XName>();

            // Extract filter (time-range, component filter)
            var filterElement = request.Descendants(caldavNs + "filter").FirstOrDefault();
            // A missing filter or time-range gives (null, null), which GetCalendarEvents treats as
            // "all events".
            var (start, end) = ParseTimeRange(filterElement);
            var componentTypes = ParseComponentTypes(filterElement);

            // Get calendar events
            var events = await GetCalendarEvents(path, userId, start, end, componentTypes, cancellationToken);

            // Create response for each event
            foreach (var eventHref in events)
            {
                var resource = new WebDavResource
                {
                    Href = eventHref,
                    Properties = new List<WebDavProperty>()
                };

                // Each property is fetched separately, so N events and M properties cost N×M
                // lookups; a null result (path not resolvable) is dropped instead of being
                // reported.
                foreach (var propName in requestedProps)
                {
                    var property = await GetCalendarPropertyAsync(eventHref, propName, userId, cancellationToken);
                    if (property != null)
                    {
                        resource.Properties.Add(property);
                    }
                }

                response.Resources.Add(resource);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing calendar-query");
            throw;
        }

        return response;
    }

    /// <summary>
    /// Lists exactly the hrefs the client names; ownership is enforced downstream, because
    /// GetResourceAsync yields nothing for paths of another user.
    /// </summary>
    private async Task<MultiStatusResponse> ProcessCalendarMultiget(
        string path,
        XDocument request,
        string userId,
        CancellationToken cancellationToken)
    {
        _logger.LogDebug("Processing calendar-multiget for path: {Path}", path);

        var response = new MultiStatusResponse();

        XNamespace davNs = "DAV:";

        try
        {
            var propElement = request.Descendants(davNs + "prop").FirstOrDefault();
            // Same property extraction as calendar-query: the first DAV:prop anywhere in the body.
            var requestedProps = propElement?.Elements().Select(e => e.Name).ToList() ?? new List<XName>();

            // Get hrefs to retrieve
            var hrefs = request.Descendants(davNs + "href")
                .Select(e => e.Value)
                .ToList();

            // Hrefs are taken in document order from every DAV:href descendant; a repeated href
            // produces a repeated resource entry.
            foreach (var href in hrefs)
            {
                var resource = new WebDavResource
                {
                    Href = href,
                    Properties = new List<WebDavProperty>()
                };

                foreach (var propName in requestedProps)
                {
                    var property = await GetCalendarPropertyAsync(href, propName, userId, cancellationToken);
                    if (property != null)
                    {
                        resource.Properties.Add(property);
                    }
                }

                response.Resources.Add(resource);
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing calendar-multiget");
            throw;
        }

        return response;
    }

    /// <summary>
    /// Answers with one resource at the request path whose calendar-data holds a generated
    /// VFREEBUSY block.
    /// </summary>
    private async Task<MultiStatusResponse> ProcessFreeBusyQuery(
        string path,
        XDocument request,
        string userId,
        CancellationToken cancellationToken)
    {
        _logger.LogDebug("Processing free-busy-query for path: {Path}", path);

        var response = new MultiStatusResponse();

        XNamespace caldavNs = "urn:ietf:params:xml:ns:caldav";

        try
        {
            // Parse time range
            var timeRange = request.Descendants(caldavNs + "time-range").FirstOrDefault();
            // An absent time-range or unparsable bounds leave nulls, which GenerateFreeBusy
            // replaces with now and now plus seven days.
            var (start, end) = ParseTimeRangeElement(timeRange);

            // Generate free-busy data
            var freeBusyData = await GenerateFreeBusy(userId, start, end, cancellationToken);

            // Create response resource
            var resource = new WebDavResource
            {
                Href = path,
                Properties = new List<WebDavProperty>
                {
                    new WebDavProperty
                    {
                        Name = caldavNs + "calendar-data",
                        Value = freeBusyData,
                        Status = WebDavPropertyStatus.OK
                    }
                }
            };

            response.Resources.Add(resource);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error processing free-busy-query");
            throw;
        }

        return response;
    }

    /// <summary>
    /// Builds the comp elements from GetSupportedCalendarComponents, so adding a component there
    /// also advertises it here.
    /// </summary>
    private string GenerateCalendarComponentSetXml()
    {
        XNamespace caldavNs = "urn:ietf:params:xml:ns:caldav";
        return string.Concat(
            GetSupportedCalendarComponents().Select(component =>
                new XElement(caldavNs + "comp", new XAttribute("name", component)).ToString()
            )
        );
    }

    /// <summary>
    /// Fixed VTIMEZONE text naming UTC, with CRLF line breaks as iCalendar uses.
    /// </summary>
    private string GetDefaultTimezone()
    {
        return "BEGIN:VTIMEZONE\r\nTZID:UTC\r\nEND:VTIMEZONE";
    }

    /// <summary>
    /// The time-range is searched at any depth, so one nested inside a comp-filter is found as
    /// well.
    /// </summary>
    private (DateTime? Start, DateTime? End) ParseTimeRange(XElement filterElement)
    {
        if (filterElement == null)
            return (null, null);

        XNamespace caldavNs = "urn:ietf:params:xml:ns:caldav";
        var timeRange = filterElement.Descendants(caldavNs + "time-range").FirstOrDefault();

        return ParseTimeRangeElement(timeRange);
    }

    /// <summary>
    /// Each bound parses independently; a value not exactly in the basic UTC form (no trailing Z,
    /// an offset, fractional seconds) leaves just that bound null rather than failing the request.
    /// </summary>
    private (DateTime? Start, DateTime? End) ParseTimeRangeElement(XElement timeRangeElement)
    {
        if (timeRangeElement == null)
            return (null, null);

        DateTime? start = null;
        DateTime? end = null;

        var startAttr = timeRangeElement.Attribute("start");
        // AssumeUniversal with AdjustToUniversal yields a DateTime of Kind Utc with the clock
        // value unchanged.
        if (startAttr != null && DateTime.TryParseExact(startAttr.Value, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsedStart))
        {
            start = parsedStart;
        }

        var endAttr = timeRangeElement.Attribute("end");
        if (endAttr != null && DateTime.TryParseExact(endAttr.Value, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsedEnd))
        {
            end = parsedEnd;
        }

        return (start, end);
    }

    /// <summary>
    /// Collects the name of every comp-filter at any depth, so a VEVENT filter inside a VCALENDAR
    /// filter gives ["VCALENDAR", "VEVENT"]; filters without a name attribute are skipped.
    /// </summary>
    private List<string> ParseComponentTypes(XElement filterElement)
    {
        if (filterElement == null)
            return new List<string>();

        XNamespace caldavNs = "urn:ietf:params:xml:ns:caldav";
        var compFilters = filterElement.Descendants(caldavNs + "comp-filter");

        return compFilters
            .Select(e => e.Attribute("name")?.Value)
            .Where(name => !string.IsNullOrEmpty(name))
            .ToList();
    }

    /// <summary>
    /// Returns event hrefs under path, not events; an empty list means either no match or a request
    /// this method does not serve.
    /// </summary>
    private async Task<List<string>> GetCalendarEvents(
        string path,
        string userId,
        DateTime? start,
        DateTime? end,
        List<string> componentTypes,
        CancellationToken cancellationToken)
    {
        _logger.LogDebug(
            "Getting calendar events for path: {Path}, user: {UserId}, time range: {Start} - {End}",
            path, userId, start, end);

        var target = await ResolvePathAsync(_dataService, path, cancellationToken);
        // Empty for a path outside the layout, another user's path, an unresolved calendar, an
        // event path, or any component filter other than VCALENDAR and VEVENT (a VTODO filter, for
        // instance, matches nothing).
        if (target?.UserId != userId || target.Calendar == null || target.EventId != null
            || componentTypes.Any(component => component != "VCALENDAR" && component != "VEVENT"))
        {
            return new List<string>();
        }

        var calendarId = target.Calendar.Id.ToString();
        // With neither bound, every event of the calendar is returned without range checks.
        if (start == null && end == null)
        {
            return (await _dataService.GetCalendarEventsAsync(calendarId, userId, cancellationToken)).Select(e => EventHref(path, e)).ToList();
        }

        // the events that start before the end; a recurring one matches when one of its occurrences overlaps the range
        // (past an open end, a rule with no COUNT or UNTIL always has one)
        var hrefs = new List<string>();
        foreach (var calendarEvent in await _dataService.GetCalendarEventsInRangeAsync(calendarId, userId, DateTime.MinValue, end ?? DateTime.MaxValue, cancellationToken))
        {
            // Upper-casing lets a lowercase "count=" or "until=" still count as a bounded rule.
            var rule = calendarEvent.RecurrenceRule?.ToUpperInvariant();
            // Single events match when they end after the start (any end date when start is null).
            // For recurring ones, && binds tighter than ||: with an open end and a rule lacking
            // COUNT, UNTIL and RecurrenceEndDate, the event matches without expansion, e.g.
            // FREQ=WEEKLY; otherwise, e.g. FREQ=DAILY;COUNT=3, occurrences are expanded over
            // [start or the event's own start, end or MaxValue] and at least one is required.
            if (string.IsNullOrEmpty(rule) ? calendarEvent.EndDate > (start ?? DateTime.MinValue)
                : end == null && calendarEvent.RecurrenceEndDate == null && !rule.Contains("COUNT=") && !rule.Contains("UNTIL=")
                  || (await _formatService.ExpandRecurringEventAsync(calendarEvent, start ?? calendarEvent.StartDate, end ?? DateTime.MaxValue, cancellationToken)).Any())
            {
                // The href is built from the request path, so it keeps the calendar segment as the
                // client wrote it (id or name).
                hrefs.Add(EventHref(path, calendarEvent));
            }
        }
        return hrefs;
    }

    /// <summary>An event's href in its calendar: the name it was PUT under, else its id</summary>
    private static string EventHref(string calendarPath, CalendarEvent calendarEvent) =>
        $"{calendarPath.TrimEnd('/')}/{Uri.EscapeDataString(calendarEvent.ResourceName ?? calendarEvent.Id.ToString())}.ics";

    /// <summary>
    /// calendar-data is answered here from the resource's content; any other name is resolved
    /// through the base property lookup on the same resource.
    /// </summary>
    private async Task<WebDavProperty> GetCalendarPropertyAsync(
        string path,
        XName propertyName,
        string userId,
        CancellationToken cancellationToken)
    {
        XNamespace caldavNs = "urn:ietf:params:xml:ns:caldav";
        XNamespace davNs = "DAV:";

        if (propertyName == caldavNs + "calendar-data")
        {
            // Null data marks the property NotFound instead of dropping it, so the client learns
            // the href has no content.
            var data = await GetCalendarData(path, userId, cancellationToken);
            return new WebDavProperty
            {
                Name = propertyName,
                Value = data,
                Status = data != null ? WebDavPropertyStatus.OK : WebDavPropertyStatus.NotFound
            };
        }

        // Fall back to standard property getting
        var resource = await GetResourceAsync(path, userId, cancellationToken);
        // Null when the path does not resolve for this user; the report handlers then omit the
        // property.
        return resource != null ? await GetPropertyAsync(resource, propertyName, cancellationToken) : null;
    }

    /// <summary>
    /// Content is set by GetResourceAsync for both calendars and events, so a calendar path also
    /// returns data here.
    /// </summary>
    private async Task<string> GetCalendarData(string path, string userId, CancellationToken cancellationToken)
    {
        return (await GetResourceAsync(path, userId, cancellationToken))?.Content;
    }

    /// <summary>
    /// Emits a VFREEBUSY that carries only the range, a stamp and a fresh UID per call, with no
    /// FREEBUSY periods; lines end in a bare \n.
    /// </summary>
    private async Task<string> GenerateFreeBusy(string userId, DateTime? start, DateTime? end, CancellationToken cancellationToken)
    {
        // T and Z are not custom format specifiers, so they are copied literally; parsed bounds
        // are already UTC, matching the literal Z.
        var startTime = start?.ToString("yyyyMMddTHHmmssZ") ?? DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ");
        var endTime = end?.ToString("yyyyMMddTHHmmssZ") ?? DateTime.UtcNow.AddDays(7).ToString("yyyyMMddTHHmmssZ");

        // Generate basic free-busy response
        return "BEGIN:VCALENDAR\n" +
               "VERSION:2.0\n" +
               "PRODID:-//TorroZo//Mail Server//EN\n" +
               "METHOD:REPLY\n" +
               "BEGIN:VFREEBUSY\n" +
               $"DTSTART:{startTime}\n" +
               $"DTEND:{endTime}\n" +
               $"DTSTAMP:{DateTime.UtcNow.ToString("yyyyMMddTHHmmssZ")}\n" +
               $"UID:{Guid.NewGuid()}\n" +
               "END:VFREEBUSY\n" +
               "END:VCALENDAR";
    }

    /// <summary>The home (a collection), a calendar (with its name) or an event (text/calendar); Content is its iCalendar text</summary>
    public override async Task<WebDavResource?> GetResourceAsync(string path, string userId, CancellationToken cancellationToken = default)
    {
        // Resolve first; every later branch relies on the owner check made here.
        var target = await ResolvePathAsync(_dataService, path, cancellationToken);
        // Null for a path outside the layout, another user's path, a calendar segment that matches
        // no calendar, or an event segment that matches no event in that calendar.
        if (target?.UserId != userId || (target.CalendarSegment != null && target.Calendar == null) || (target.EventId != null && target.Event == null))
        {
            return null;
        }
        // Only the home path reaches this point without a calendar, and it is shown as a plain
        // collection.
        if (target.Calendar == null)
        {
            return new WebDavResource { Href = path, ResourceType = WebDavResourceType.Collection };
        }

        var resource = target.Event != null
            ? await GetEventResourceAsync(target.Calendar, target.Event, path, cancellationToken)
            : await GetCalendarResourceAsync(target.Calendar, path, userId, cancellationToken);
        // Content is filled for both calendars and events from the CalDAV service, keyed by the
        // same path.
        resource.Content = await _calDavService.GetCalendarDataAsync(path, cancellationToken);
        return resource;
    }

    /// <summary>PUT of an event: replaces the event at the path, or adds the body to the calendar as a new event</summary>
    public override async Task<bool> PutResourceAsync(string path, Stream content, string contentType, string userId,
        CancellationToken cancellationToken = default)
    {
        // Only event paths inside an existing calendar of the caller are writable; home and
        // calendar paths return false.
        var target = await ResolvePathAsync(_dataService, path, cancellationToken);
        if (target?.UserId != userId || target.Calendar == null || target.EventId == null)
        {
            return false;
        }

        // The whole body is read into memory as text before it is handed on.
        var eventData = await new StreamReader(content).ReadToEndAsync(cancellationToken);
        // A resolved event is replaced in place; otherwise the body is created under this path,
        // whose last segment becomes the name the event is later found by.
        return target.Event != null
            ? await _calDavService.UpdateEventAsync(path, eventData, null, cancellationToken)
            : await _calDavService.CreateEventAsync(path, eventData, cancellationToken);
    }

    public override async Task<bool> DeleteResourceAsync(string path, string userId, CancellationToken cancellationToken = default)
    {
        // The home path and unresolved calendars return false, so only calendars and event paths
        // can be deleted.
        var target = await ResolvePathAsync(_dataService, path, cancellationToken);
        if (target?.UserId != userId || target.Calendar == null)
        {
            return false;
        }

        // An event path goes to the CalDAV service even when no event resolved, leaving the
        // outcome to it; a calendar path deletes the whole calendar by id.
        return target.EventId != null
            ? await _calDavService.DeleteEventAsync(path, null, cancellationToken)
            : await _dataService.DeleteCalendarAsync(target.Calendar.Id.ToString(), userId, cancellationToken);
    }

    /// <summary>MKCALENDAR: a calendar named by the last path segment, in the user's home</summary>
    public override async Task<bool> CreateCollectionAsync(string path, string userId, WebDavResourceType resourceType = WebDavResourceType.Collection,
        CancellationToken cancellationToken = default)
    {
        // Handles only a Calendar request on a calendar-level path of the caller whose segment
        // matches no existing calendar; everything else, including an existing name, goes to the
        // base implementation.
        var target = await ResolvePathAsync(_dataService, path, cancellationToken);
        if (resourceType != WebDavResourceType.Calendar || target?.UserId != userId || target.CalendarSegment == null
            || target.Calendar != null || target.EventId != null)
        {
            return await base.CreateCollectionAsync(path, userId, resourceType, cancellationToken);
        }

        // The segment becomes the calendar's name, so later paths resolve it by name unless it
        // also equals some calendar id.
        return await _dataService.CreateCalendarAsync(userId, target.CalendarSegment, null, cancellationToken) != null;
    }

    /// <summary>The home lists the user's calendars, a calendar its events</summary>
    protected override async Task<List<WebDavResource>> GetChildrenAsync(string path, string userId, CancellationToken cancellationToken = default)
    {
        // Event paths and other users' paths have no children and yield an empty list.
        var children = new List<WebDavResource>();
        var target = await ResolvePathAsync(_dataService, path, cancellationToken);
        if (target?.UserId != userId || target.EventId != null)
        {
            return children;
        }

        // Trimming avoids a double slash when the child segment is appended.
        var collectionPath = path.TrimEnd('/');
        if (target.CalendarSegment == null)
        {
            // Calendars are listed under their id with a trailing slash, e.g.
            // /caldav/users/u1/{id}/, whatever segment the client used for the home.
            foreach (var calendar in await _dataService.GetUserCalendarsAsync(userId, cancellationToken))
            {
                children.Add(await GetCalendarResourceAsync(calendar, $"{collectionPath}/{calendar.Id}/", userId, cancellationToken));
            }
        }
        else if (target.Calendar != null)
        {
            // A calendar segment that resolved to nothing falls through both branches and returns
            // an empty list.
            foreach (var calendarEvent in await _dataService.GetCalendarEventsAsync(target.Calendar.Id.ToString(), userId, cancellationToken))
            {
                children.Add(await GetEventResourceAsync(target.Calendar, calendarEvent, EventHref(collectionPath, calendarEvent), cancellationToken));
            }
        }
        return children;
    }

    /// <summary>
    /// Loads every event of the calendar only to compute the ETag from the calendar together with
    /// its events; DAV:displayname carries the calendar's name.
    /// </summary>
    private async Task<WebDavResource> GetCalendarResourceAsync(CalendarModel calendar, string href, string userId, CancellationToken cancellationToken)
    {
        var events = await _dataService.GetCalendarEventsAsync(calendar.Id.ToString(), userId, cancellationToken);
        return new WebDavResource
        {
            Href = href,
            ResourceType = WebDavResourceType.Calendar,
            ETag = await _formatService.GenerateETagAsync(calendar, events, cancellationToken),
            Properties = { new WebDavProperty { Name = XName.Get("displayname", "DAV:"), Value = calendar.Name } }
        };
    }

    /// <summary>
    /// Metadata only: the ETag comes from the calendar plus this one event, and the content is
    /// added later by GetResourceAsync.
    /// </summary>
    private async Task<WebDavResource> GetEventResourceAsync(CalendarModel calendar, CalendarEvent calendarEvent, string href, CancellationToken cancellationToken)
    {
        return new WebDavResource
        {
            Href = href,
            ResourceType = WebDavResourceType.Resource,
            ContentType = "text/calendar",
            ETag = await _formatService.GenerateETagAsync(calendar, new List<CalendarEvent> { calendarEvent }, cancellationToken)
        };
    }

    /// <summary>A path of the layout /caldav/users/{userId}/[{calendar}/[{event}.ics]]: the calendar segment is its id, or its name
    /// when no calendar of the user has that id; the event segment is the name the event was PUT under, or the id of an event
    /// made otherwise; Calendar and Event are what the path's user owns (null when not found)</summary>
    internal record CalDavPath(string UserId, string? CalendarSegment, CalendarModel? Calendar, string? EventId, CalendarEvent? Event);

    /// <summary>Reads a CalDAV path; null when it is not of the layout</summary>
    internal static async Task<CalDavPath?> ResolvePathAsync(CalDavDataService dataService, string path, CancellationToken cancellationToken)
    {
        // Empty entries are dropped, so doubled or trailing slashes do not count as segments, and
        // each segment is unescaped, e.g. /caldav/users/u1/My%20Cal/ gives caldav, users, u1 and
        // My Cal.
        var segments = (path ?? string.Empty).Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        // Three segments is the home, four a calendar, five an event; any other count or prefix is
        // outside the layout.
        if (segments.Length < 3 || segments.Length > 5 || segments[0] != "caldav" || segments[1] != "users")
        {
            return null;
        }
        var userId = segments[2];
        if (segments.Length == 3)
        {
            return new CalDavPath(userId, null, null, null, null);
        }

        // An id lookup comes first; only when it fails is the first of the user's calendars with
        // that exact name taken.
        var calendar = await dataService.GetCalendarAsync(segments[3], userId, cancellationToken)
                       ?? (await dataService.GetUserCalendarsAsync(userId, cancellationToken)).FirstOrDefault(c => c.Name == segments[3]);
        // When the calendar is not found, the event segment is kept as written, .ics included, and
        // no event is looked up.
        if (segments.Length == 4 || calendar == null)
        {
            return new CalDavPath(userId, segments[3], calendar, segments.Length == 5 ? segments[4] : null, null);
        }

        // A trailing .ics is removed in any case, so abc.ICS and abc both give abc.
        var eventId = segments[4].EndsWith(".ics", StringComparison.OrdinalIgnoreCase) ? segments[4][..^4] : segments[4];
        var byId = await dataService.GetCalendarEventAsync(eventId, userId, cancellationToken);
        // A name set by PUT wins; the id lookup is used only for events that have no such name, so
        // a named event cannot be reached through its id.
        var calendarEvent = (await dataService.GetCalendarEventsAsync(calendar.Id.ToString(), userId, cancellationToken)).FirstOrDefault(e => e.ResourceName == eventId)
                            ?? (byId?.ResourceName == null ? byId : null);
        // An event found by id in another calendar is dropped, keeping Event inside the calendar
        // the path names.
        return new CalDavPath(userId, segments[3], calendar, eventId, calendarEvent?.CalendarId == calendar.Id ? calendarEvent : null);
    }
}
