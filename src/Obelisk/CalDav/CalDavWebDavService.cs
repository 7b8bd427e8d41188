using Microsoft.Extensions.Logging;
using TorroZo.Services.Obelisk.WebDav;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;

namespace TorroZo.Services.Obelisk.CalDav;

public class CalDavWebDavService : WebDavService, ICalDavWebDavService, IWebDavService
{
    private readonly ICalDavService _calDavService;

    public CalDavWebDavService(
        ILogger<CalDavWebDavService> logger,
        ICalDavService calDavService)
        : base(logger)
    {
        _calDavService = calDavService;
    }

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
        if (reportElement == null)
        {
            _logger.LogWarning("Empty REPORT request body for path: {Path}", path);
            return response;
        }

        try
        {
            XNamespace caldavNs = "urn:ietf:params:xml:ns:caldav";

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

    public virtual async Task<string> GetCalendarHomeAsync(string userId, CancellationToken cancellationToken = default)
    {
        return $"/caldav/users/{userId}/";
    }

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

    protected override async Task<List<WebDavProperty>> GetAllPropertiesAsync(
        WebDavResource resource,
        CancellationToken cancellationToken = default)
    {
        var properties = await base.GetAllPropertiesAsync(resource, cancellationToken);

        // Add CalDAV-specific properties
        XNamespace caldavNs = "urn:ietf:params:xml:ns:caldav";
        XNamespace davNs = "DAV:";

        if (resource.ResourceType == WebDavResourceType.Calendar)
        {
            properties.AddRange(new[]
            {
                new WebDavProperty
                {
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
            });
        }

        return properties;
    }

    protected override string GetResourceTypeXml(WebDavResourceType resourceType)
    {
        XNamespace davNs = "DAV:";
        XNamespace caldavNs = "urn:ietf:params:xml:ns:caldav";

        if (resourceType == WebDavResourceType.Calendar)
        {
            return new XElement(davNs + "collection",
                new XElement(caldavNs + "calendar")
            ).ToString();
        }

        return base.GetResourceTypeXml(resourceType);
    }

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
            var requestedProps = propElement?.Elements().Select(e => e.Name).ToList() ?? new List<XName>();

            // Extract filter (time-range, component filter)
            var filterElement = request.Descendants(caldavNs + "filter").FirstOrDefault();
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
            var requestedProps = propElement?.Elements().Select(e => e.Name).ToList() ?? new List<XName>();

            // Get hrefs to retrieve
            var hrefs = request.Descendants(davNs + "href")
                .Select(e => e.Value)
                .ToList();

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

    private string GenerateCalendarComponentSetXml()
    {
        XNamespace caldavNs = "urn:ietf:params:xml:ns:caldav";
        return new XElement(caldavNs + "supported-calendar-component-set",
            GetSupportedCalendarComponents().Select(component =>
                new XElement(caldavNs + "comp", new XAttribute("name", component))
            )
        ).ToString();
    }

    private string GetDefaultTimezone()
    {
        return "BEGIN:VTIMEZONE\r\nTZID:UTC\r\nEND:VTIMEZONE";
    }

    private (DateTime? Start, DateTime? End) ParseTimeRange(XElement filterElement)
    {
        if (filterElement == null)
            return (null, null);

        XNamespace caldavNs = "urn:ietf:params:xml:ns:caldav";
        var timeRange = filterElement.Descendants(caldavNs + "time-range").FirstOrDefault();

        return ParseTimeRangeElement(timeRange);
    }

    private (DateTime? Start, DateTime? End) ParseTimeRangeElement(XElement timeRangeElement)
    {
        if (timeRangeElement == null)
            return (null, null);

        DateTime? start = null;
        DateTime? end = null;

        var startAttr = timeRangeElement.Attribute("start");
        if (startAttr != null && DateTime.TryParse(startAttr.Value, out var parsedStart))
        {
            start = parsedStart;
        }

        var endAttr = timeRangeElement.Attribute("end");
        if (endAttr != null && DateTime.TryParse(endAttr.Value, out var parsedEnd))
        {
            end = parsedEnd;
        }

        return (start, end);
    }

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

        return new List<string>();
    }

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
            var data = await GetCalendarData(path, userId, cancellationToken);
            return new WebDavProperty
            {
                Name = propertyName,
                Value = data,
                Status = WebDavPropertyStatus.OK
            };
        }

        // Fall back to standard property getting
        var resource = await GetResourceAsync(path, userId, cancellationToken);
        return resource != null ? await GetPropertyAsync(resource, propertyName, cancellationToken) : null;
    }

    private async Task<string> GetCalendarData(string path, string userId, CancellationToken cancellationToken)
    {
        return "BEGIN:VCALENDAR\r\nVERSION:2.0\r\nPRODID:-//TorroZo//Mail Server//EN\r\nEND:VCALENDAR";
    }

    private async Task<string> GenerateFreeBusy(string userId, DateTime? start, DateTime? end, CancellationToken cancellationToken)
    {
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
}
