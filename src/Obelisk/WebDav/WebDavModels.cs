using System.Xml.Linq;

namespace TorroZo.Services.Obelisk.WebDav;

/// <summary>The answer to PROPFIND, PROPPATCH and REPORT: one entry per resource</summary>
public class MultiStatusResponse
{
    public List<WebDavResource> Resources { get; set; } = new();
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
