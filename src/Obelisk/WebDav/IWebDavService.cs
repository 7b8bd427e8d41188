namespace TorroZo.Services.Obelisk.WebDav;

/// <summary>
/// Service interface for WebDAV operations (RFC 4918)
/// Provides core WebDAV functionality for PROPFIND, PROPPATCH, and related methods
/// </summary>
public interface IWebDavService
{
    /// <summary>
    /// Processes a PROPFIND request to retrieve properties of specified resources
    /// </summary>
    /// <param name="path">The resource path to query</param>
    /// <param name="request">The parsed PROPFIND request</param>
    /// <param name="userId">The authenticated user identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Multi-status response containing requested properties</returns>
    Task<MultiStatusResponse> PropFindAsync(string path, PropFindRequest request, string userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Processes a PROPPATCH request to modify properties of a resource
    /// </summary>
    /// <param name="path">The resource path to modify</param>
    /// <param name="request">The parsed PROPPATCH request</param>
    /// <param name="userId">The authenticated user identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Multi-status response indicating success/failure of property changes</returns>
    Task<MultiStatusResponse> PropPatchAsync(string path, PropPatchRequest request, string userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Gets information about a WebDAV resource
    /// </summary>
    /// <param name="path">The resource path</param>
    /// <param name="userId">The authenticated user identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>WebDAV resource information or null if not found</returns>
    Task<WebDavResource?> GetResourceAsync(string path, string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a WebDAV resource (collection or file)
    /// </summary>
    /// <param name="path">The resource path</param>
    /// <param name="content">The resource content for files (null for collections)</param>
    /// <param name="contentType">The content type for files</param>
    /// <param name="userId">The authenticated user identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if resource was created successfully</returns>
    Task<bool> PutResourceAsync(string path, Stream content, string contentType, string userId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deletes a WebDAV resource and all its children (for collections)
    /// </summary>
    /// <param name="path">The resource path to delete</param>
    /// <param name="userId">The authenticated user identifier</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if resource was deleted successfully</returns>
    Task<bool> DeleteResourceAsync(string path, string userId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a collection (WebDAV directory) at the specified path
    /// </summary>
    /// <param name="path">The collection path to create</param>
    /// <param name="userId">The authenticated user identifier</param>
    /// <param name="resourceType">The type of collection to create</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>True if collection was created successfully</returns>
    Task<bool> CreateCollectionAsync(string path, string userId, WebDavResourceType resourceType = WebDavResourceType.Collection,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Parses an XML request body into a structured request object
    /// </summary>
    /// <typeparam name="T">The type of request to parse</typeparam>
    /// <param name="requestBody">The XML request body stream</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Parsed request object</returns>
    Task<T?> ParseXmlRequestAsync<T>(Stream requestBody, CancellationToken cancellationToken = default) where T : class;

    /// <summary>
    /// Gets supported WebDAV methods and capabilities for this implementation
    /// </summary>
    /// <returns>Array of supported WebDAV capabilities</returns>
    string[] GetDavCapabilities();
}
