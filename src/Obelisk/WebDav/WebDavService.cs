/*
 * Handles WebDAV property requests over resources a subclass supplies through GetResourceAsync and
 * GetChildrenAsync. Their base versions find nothing, so without overrides every PROPFIND and
 * PROPPATCH gets an empty multistatus. PropFindAsync resolves the path and hands the resource to
 * AddPropFindResponseAsync, which adds one entry and recurses into children while depth remains.
 * Property values come from GetAllPropertiesAsync, which merges built-in DAV: properties, the
 * resource's own list and the dead properties PropPatchAsync keeps per href. ParseXmlRequestAsync
 * turns request bodies into the PropFindRequest and PropPatchRequest objects these methods take.
 */
using System.Collections.Concurrent;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Extensions.Logging;

namespace TorroZo.Services.Obelisk.WebDav;

/// <summary>
/// WebDAV (RFC 4918) over the resources a subclass provides: PROPFIND (allprop, propname, prop; Depth), PROPPATCH of dead
/// properties (kept per href by the service), XML request bodies; GET / PUT / DELETE / MKCOL are hooks, the base has no store
/// </summary>
public abstract class WebDavService : IWebDavService
{
    protected static readonly XNamespace DavNs = "DAV:";

    protected readonly ILogger _logger;

    /// <summary>
    /// Dead properties per resource: the outer key is the href, the inner key the property name,
    /// and the value the raw text or markup; they are held only in this instance's memory.
    /// </summary>
    private readonly ConcurrentDictionary<string, ConcurrentDictionary<XName, string?>> _deadProperties = new();

    protected WebDavService(ILogger logger)
    {
        _logger = logger;
    }

    public virtual async Task<MultiStatusResponse> PropFindAsync(string path, PropFindRequest request, string userId,
        CancellationToken cancellationToken = default)
    {
        var response = new MultiStatusResponse();
        // An unknown path yields a multistatus with no entries rather than an error.
        var resource = await GetResourceAsync(path, userId, cancellationToken);
        if (resource != null)
        {
            await AddPropFindResponseAsync(response, resource, request, request.Depth, userId, cancellationToken);
        }
        return response;
    }

    private async Task AddPropFindResponseAsync(MultiStatusResponse response, WebDavResource resource, PropFindRequest request,
        int depth, string userId, CancellationToken cancellationToken)
    {
        // For a prop request each name is looked up on its own, every lookup rebuilds the full
        // property list, and names the resource lacks come back with status 404.
        var properties = request.Type == PropFindType.Prop
            ? (await Task.WhenAll(request.Properties.Select(name => GetPropertyAsync(resource, name, cancellationToken)))).ToList()
            : await GetAllPropertiesAsync(resource, cancellationToken);
        if (request.Type == PropFindType.PropName)
        {
            // propname wants names only, so values are cleared and ToXml writes empty elements.
            properties.ForEach(property => property.Value = null);
        }
        // The null-forgiving operator on properties only quiets the nullable warning;
        // GetPropertyAsync always returns a property, a 404 one when the name is missing.
        response.Resources.Add(new WebDavResource
        {
            Href = resource.Href, ResourceType = resource.ResourceType, ETag = resource.ETag, ContentType = resource.ContentType,
            Properties = properties!
        });

        // Depth counts levels: Depth 1 on a collection adds the collection, then each child with
        // depth 0, so grandchildren are not visited; a plain resource never recurses.
        if (depth > 0 && resource.ResourceType != WebDavResourceType.Resource)
        {
            foreach (var child in await GetChildrenAsync(resource.Href, userId, cancellationToken))
            {
                await AddPropFindResponseAsync(response, child, request, depth - 1, userId, cancellationToken);
            }
        }
    }

    /// <summary>Sets or removes dead properties in order; the protected resourcetype and getetag answer 403</summary>
    public virtual async Task<MultiStatusResponse> PropPatchAsync(string path, PropPatchRequest request, string userId,
        CancellationToken cancellationToken = default)
    {
        var response = new MultiStatusResponse();
        var resource = await GetResourceAsync(path, userId, cancellationToken);
        if (resource == null)
        {
            return response;
        }

        // The per-href map is created on the first PROPPATCH, even when every update in it is
        // refused.
        var deadProperties = _deadProperties.GetOrAdd(resource.Href, _ => new ConcurrentDictionary<XName, string?>());
        var result = new WebDavResource { Href = resource.Href, ResourceType = resource.ResourceType };
        foreach (var update in request.Updates)
        {
            var isProtected = update.Name == DavNs + "resourcetype" || update.Name == DavNs + "getetag";
            // Updates apply in request order, so a set then a remove of the same name leaves it
            // removed, and removing a name that was never set changes nothing but still reports
            // OK.
            if (!isProtected && update.Type == PropertyUpdateType.Set)
            {
                deadProperties[update.Name] = update.Value;
            }
            else if (!isProtected)
            {
                deadProperties.TryRemove(update.Name, out _);
            }
            // Each update gets an entry without a value, and a refused name does not stop the
            // others: setting displayname and getetag stores displayname with OK and reports
            // getetag as 403.
            result.Properties.Add(new WebDavProperty
            {
                Name = update.Name, Status = isProtected ? WebDavPropertyStatus.Forbidden : WebDavPropertyStatus.OK
            });
        }
        response.Resources.Add(result);
        return response;
    }

    public virtual Task<WebDavResource?> GetResourceAsync(string path, string userId, CancellationToken cancellationToken = default) =>
        Task.FromResult<WebDavResource?>(null);

    public virtual Task<bool> PutResourceAsync(string path, Stream content, string contentType, string userId,
        CancellationToken cancellationToken = default) => Task.FromResult(false);

    public virtual Task<bool> DeleteResourceAsync(string path, string userId, CancellationToken cancellationToken = default) =>
        Task.FromResult(false);

    public virtual Task<bool> CreateCollectionAsync(string path, string userId, WebDavResourceType resourceType = WebDavResourceType.Collection,
        CancellationToken cancellationToken = default) => Task.FromResult(false);

    /// <summary>The members of a collection, one level down</summary>
    protected virtual Task<List<WebDavResource>> GetChildrenAsync(string path, string userId, CancellationToken cancellationToken = default) =>
        Task.FromResult(new List<WebDavResource>());

    /// <summary>Reads a body as XDocument, PropFindRequest (an empty body is allprop) or PropPatchRequest; null if it is not XML</summary>
    public virtual async Task<T?> ParseXmlRequestAsync<T>(Stream requestBody, CancellationToken cancellationToken = default) where T : class
    {
        var text = await new StreamReader(requestBody).ReadToEndAsync(cancellationToken);
        if (string.IsNullOrWhiteSpace(text))
        {
            // An empty or blank body means allprop for PROPFIND, with Depth left at 0; any other
            // type gets null.
            return typeof(T) == typeof(PropFindRequest) ? new PropFindRequest() as T : null;
        }

        XDocument document;
        try
        {
            document = XDocument.Parse(text);
        }
        catch (XmlException ex)
        {
            _logger.LogWarning(ex, "WebDAV request body is not XML");
            return null;
        }

        if (typeof(T) == typeof(PropFindRequest))
        {
            // Only direct children of the root are checked, and propname wins when both propname
            // and prop are present.
            var prop = document.Root?.Element(DavNs + "prop");
            return new PropFindRequest
            {
                Type = document.Root?.Element(DavNs + "propname") != null ? PropFindType.PropName
                    : prop != null ? PropFindType.Prop : PropFindType.AllProp,
                Properties = prop?.Elements().Select(e => e.Name).ToList() ?? new List<XName>()
            } as T;
        }

        if (typeof(T) == typeof(PropPatchRequest))
        {
            // Each set or remove element contributes its prop children in document order. A set
            // value with child elements is kept as concatenated markup, which ToXml parses back
            // into elements, while a remove carries null.
            var updates = document.Root?.Elements().Where(e => e.Name == DavNs + "set" || e.Name == DavNs + "remove")
                .SelectMany(e => e.Elements(DavNs + "prop").Elements().Select(property => new PropertyUpdate
                {
                    Name = property.Name,
                    Type = e.Name == DavNs + "set" ? PropertyUpdateType.Set : PropertyUpdateType.Remove,
                    Value = e.Name != DavNs + "set" ? null : property.HasElements ? string.Concat(property.Nodes()) : property.Value
                }));
            return new PropPatchRequest { Updates = updates?.ToList() ?? new List<PropertyUpdate>() } as T;
        }

        // Any other type gets the parsed document when T is XDocument, else null through the as
        // cast.
        return document as T;
    }

    public virtual string[] GetDavCapabilities()
    {
        // Reports compliance classes 1 and 3; class 2 is not listed.
        return new[] { "1", "3" };
    }

    /// <summary>DAV: displayname, resourcetype, getetag, getcontenttype, the resource's own properties, then its dead properties</summary>
    protected virtual async Task<List<WebDavProperty>> GetAllPropertiesAsync(WebDavResource resource, CancellationToken cancellationToken = default)
    {
        // displayname is the last path segment after dropping a trailing slash: "/calendars/work/"
        // gives "work".
        var properties = new List<WebDavProperty>
        {
            new() { Name = DavNs + "displayname", Value = resource.Href.TrimEnd('/').Split('/').Last() },
            new() { Name = DavNs + "resourcetype", Value = GetResourceTypeXml(resource.ResourceType) }
        };
        if (resource.ETag != null)
        {
            properties.Add(new WebDavProperty { Name = DavNs + "getetag", Value = resource.ETag });
        }
        if (resource.ContentType != null)
        {
            properties.Add(new WebDavProperty { Name = DavNs + "getcontenttype", Value = resource.ContentType });
        }

        var deadProperties = _deadProperties.TryGetValue(resource.Href, out var dead)
            ? dead.Select(p => new WebDavProperty { Name = p.Key, Value = p.Value })
            : Enumerable.Empty<WebDavProperty>();
        // Later sources replace earlier ones by name and move to the end, so a dead property wins
        // over the resource's own, which wins over the built-in ones.
        foreach (var property in resource.Properties.Concat(deadProperties))
        {
            properties.RemoveAll(p => p.Name == property.Name);
            properties.Add(property);
        }
        return properties;
    }

    /// <summary>The content of DAV:resourcetype as XML markup: empty for a plain resource</summary>
    protected virtual string GetResourceTypeXml(WebDavResourceType resourceType)
    {
        // A collection yields a DAV:collection element as markup, which ValueNodes turns back into
        // an element; a plain resource yields an empty string, written as empty content.
        return resourceType == WebDavResourceType.Resource ? string.Empty : new XElement(DavNs + "collection").ToString();
    }

    /// <summary>One property of the resource, or the name with status 404 when it has none</summary>
    protected async Task<WebDavProperty?> GetPropertyAsync(WebDavResource resource, XName propertyName, CancellationToken cancellationToken = default)
    {
        var properties = await GetAllPropertiesAsync(resource, cancellationToken);
        // A missing name comes back with status NotFound, which ToXml groups into its own propstat
        // with 404.
        return properties.FirstOrDefault(p => p.Name == propertyName)
               ?? new WebDavProperty { Name = propertyName, Status = WebDavPropertyStatus.NotFound };
    }
}
