using System.Xml;
using System.Xml.Linq;

namespace TorroZo.Services.Obelisk.WebDav;

/// <summary>The answer to PROPFIND, PROPPATCH and REPORT: one entry per resource</summary>
public class MultiStatusResponse
{
    public List<WebDavResource> Resources { get; set; } = new();

    /// <summary>The DAV:multistatus document: per resource its href and a propstat per status (a status alone when it has no properties)</summary>
    public XDocument ToXml()
    {
        XNamespace dav = "DAV:";
        var root = new XElement(dav + "multistatus", new XAttribute(XNamespace.Xmlns + "D", dav.NamespaceName),
            Resources.Select(resource => new XElement(dav + "response",
                new XElement(dav + "href", resource.Href),
                resource.Properties.Count == 0 ? new XElement(dav + "status", StatusLine(WebDavPropertyStatus.OK)) : null,
                resource.Properties.GroupBy(p => p.Status).Select(group => new XElement(dav + "propstat",
                    new XElement(dav + "prop", group.Select(p => new XElement(p.Name, ValueNodes(p.Value)))),
                    new XElement(dav + "status", StatusLine(group.Key)))))));

        var prefixes = new Dictionary<string, string> { ["urn:ietf:params:xml:ns:caldav"] = "C", ["urn:ietf:params:xml:ns:carddav"] = "CR" };
        var namespaces = root.Descendants().Select(e => e.Name.Namespace).Where(ns => ns != dav && ns != XNamespace.None).Distinct().ToList();
        for (var i = 0; i < namespaces.Count; i++)
            root.Add(new XAttribute(XNamespace.Xmlns + prefixes.GetValueOrDefault(namespaces[i].NamespaceName, $"ns{i}"), namespaces[i].NamespaceName));
        return new XDocument(new XDeclaration("1.0", "utf-8", null), root);
    }

    private static string StatusLine(WebDavPropertyStatus status) => status switch
    {
        WebDavPropertyStatus.OK => "HTTP/1.1 200 OK",
        WebDavPropertyStatus.NotFound => "HTTP/1.1 404 Not Found",
        WebDavPropertyStatus.Forbidden => "HTTP/1.1 403 Forbidden",
        _ => "HTTP/1.1 409 Conflict"
    };

    /// <summary>A value that is XML markup (a resourcetype, a component set) goes in as elements; any other as text</summary>
    private static object? ValueNodes(string? value)
    {
        if (value == null || !value.TrimStart().StartsWith('<'))
            return value;
        try
        {
            var fragment = XElement.Parse($"<v>{value}</v>");
            fragment.Descendants().Attributes().Where(a => a.IsNamespaceDeclaration).Remove();
            return fragment.Nodes().ToList();
        }
        catch (XmlException)
        {
            return value;
        }
    }
}

/// <summary>A resource at a path: its properties, and its body where it has one</summary>
public class WebDavResource
{
    public string Href { get; set; } = string.Empty;
    public List<WebDavProperty> Properties { get; set; } = new();
    public WebDavResourceType ResourceType { get; set; }
    public string? Content { get; set; }
    public string? ContentType { get; set; }
    public string? ETag { get; set; }
}

/// <summary>A property of a resource; a Value that is XML markup is written as XML</summary>
public class WebDavProperty
{
    public XName Name { get; set; } = XName.Get("displayname", "DAV:");
    public string? Value { get; set; }
    public WebDavPropertyStatus Status { get; set; } = WebDavPropertyStatus.OK;
}

/// <summary>A PROPFIND body: all properties, their names, or the named ones; Depth from the Depth header</summary>
public class PropFindRequest
{
    public PropFindType Type { get; set; } = PropFindType.AllProp;
    public List<XName> Properties { get; set; } = new();
    public int Depth { get; set; }
}

/// <summary>A PROPPATCH body: properties to set or remove, in order</summary>
public class PropPatchRequest
{
    public List<PropertyUpdate> Updates { get; set; } = new();
}

public class PropertyUpdate
{
    public XName Name { get; set; } = XName.Get("displayname", "DAV:");
    public string? Value { get; set; }
    public PropertyUpdateType Type { get; set; }
}
