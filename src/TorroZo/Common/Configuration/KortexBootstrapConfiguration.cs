/*
 * Loads key/value settings from a remote HTTP service into the .NET configuration system. Settings
 * bound from the kortex:bootstrap section decide whether anything is registered. When it is
 * enabled and has a client secret, a source builds a provider whose Load authenticates with client
 * credentials, fetches a JSON object for ClientId and Environment, and flattens it into
 * colon-separated keys. A fetch failure yields null, so the provider keeps the values it already
 * had.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using System.Net.Http.Json;

namespace TorroZo.Common.Configuration;

/// <summary>
/// Simple Kortex configuration bootstrap using ConfigurationProvider pattern
/// Add this to appsettings to enable:
/// {
///   "kortex:bootstrap:enabled": true,
///   "kortex:bootstrap:endpoint": "https://kortex.services.localhost",
///   "kortex:bootstrap:clientId": "your-client-id",
///   "kortex:bootstrap:clientSecret": "your-client-secret"
/// }
/// </summary>
public class KortexBootstrapConfiguration
{
    /// <summary>
    /// GetSection treats the colon as a path separator, so these settings can be written either as
    /// nested kortex and bootstrap objects or as flat colon-joined keys.
    /// </summary>
    public const string SectionName = "kortex:bootstrap";
    
    public bool Enabled { get; set; } = true;
    public string Endpoint { get; set; } = "https://kortex.services.localhost";
    public string ClientId { get; set; } = string.Empty;
    public string ClientSecret { get; set; } = string.Empty;
    public string Environment { get; set; } = "development";
    /// <summary>
    /// The refresh service reads this as its pause between reloads, after its fixed initial
    /// 30-second wait.
    /// </summary>
    public int FetchInterval { get; set; } = 300; // seconds
    public int RetryAttempts { get; set; } = 3;
    /// <summary>
    /// The client constructor applies this to HttpClient.Timeout, so it bounds the token request
    /// and the configuration request separately.
    /// </summary>
    public int TimeoutSeconds { get; set; } = 30;
}

/// <summary>
/// Client for fetching configuration from Kortex
/// </summary>
public class KortexConfigurationClient
{
    private readonly HttpClient _httpClient;
    private readonly KortexBootstrapConfiguration _config;
    private readonly ILogger<KortexConfigurationClient> _logger;
    /// <summary>
    /// Holds the cached bearer token and its absolute UTC expiry; MinValue makes the first call
    /// request a token.
    /// </summary>
    private string? _accessToken;
    private DateTime _tokenExpiry = DateTime.MinValue;

    public KortexConfigurationClient(
        HttpClient httpClient,
        KortexBootstrapConfiguration config,
        ILogger<KortexConfigurationClient> logger)
    {
        _httpClient = httpClient;
        _config = config;
        _logger = logger;

        // BaseAddress and Timeout are set on the supplied instance, which HttpClient only allows
        // before its first request. Request paths below start with '/', so they resolve against
        // the host root of Endpoint.
        _httpClient.BaseAddress = new Uri(config.Endpoint);
        _httpClient.Timeout = TimeSpan.FromSeconds(config.TimeoutSeconds);
    }

    /// <summary>
    /// Returns null on a non-success status or on any exception, including the authentication
    /// failures thrown by EnsureAuthenticatedAsync; the provider treats null as "keep the current
    /// values".
    /// </summary>
    public async Task<Dictionary<string, object>?> FetchConfigurationAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            await EnsureAuthenticatedAsync(cancellationToken);

            _logger.LogInformation("Fetching configuration from Kortex for environment: {Environment}", 
                _config.Environment);

            var response = await _httpClient.GetAsync(
                $"/api/configuration/bootstrap/{_config.ClientId}?environment={_config.Environment}",
                cancellationToken);

            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to fetch configuration from Kortex: {StatusCode}", 
                    response.StatusCode);
                return null;
            }

            // System.Text.Json deserializes object-typed values as JsonElement, which is why the
            // provider's flattening has a JsonElement branch.
            var config = await response.Content.ReadFromJsonAsync<Dictionary<string, object>>(
                cancellationToken);

            _logger.LogInformation("Successfully fetched configuration from Kortex");
            return config;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error fetching configuration from Kortex");
            return null;
        }
    }

    private async Task EnsureAuthenticatedAsync(CancellationToken cancellationToken)
    {
        // A cached token is reused until one minute before it expires. With ExpiresIn 3600 it is
        // renewed after 59 minutes; with ExpiresIn of 60 or less, every call fetches a new token.
        if (!string.IsNullOrEmpty(_accessToken) && DateTime.UtcNow < _tokenExpiry.AddMinutes(-1))
        {
            return;
        }

        _logger.LogDebug("Requesting new access token from Kortex");

        var authRequest = new
        {
            clientId = _config.ClientId,
            clientSecret = _config.ClientSecret,
            grantType = "client_credentials"
        };

        var response = await _httpClient.PostAsJsonAsync(
            "/api/auth/token",
            authRequest,
            cancellationToken);

        // Throwing here instead of returning lets FetchConfigurationAsync's catch log the failure
        // and return null.
        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"Failed to authenticate with Kortex: {response.StatusCode}");
        }

        // ReadFromJsonAsync uses web serializer defaults, so camel-case fields such as accessToken
        // and expiresIn bind to these Pascal-case properties.
        var tokenResponse = await response.Content.ReadFromJsonAsync<TokenResponse>(cancellationToken);
        
        if (tokenResponse == null || string.IsNullOrEmpty(tokenResponse.AccessToken))
        {
            throw new InvalidOperationException("Invalid token response from Kortex");
        }

        _accessToken = tokenResponse.AccessToken;
        _tokenExpiry = DateTime.UtcNow.AddSeconds(tokenResponse.ExpiresIn);
        
        // The token is stored as a default header, so the configuration GET on this same
        // HttpClient carries it without per-request setup.
        _httpClient.DefaultRequestHeaders.Authorization = 
            new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _accessToken);

        _logger.LogInformation("Successfully authenticated with Kortex");
    }

    private class TokenResponse
    {
        public string AccessToken { get; set; } = string.Empty;
        public string TokenType { get; set; } = "Bearer";
        public int ExpiresIn { get; set; }
    }
}

/// <summary>
/// Configuration Provider that loads configuration from Kortex
/// </summary>
public class KortexConfigurationProvider : ConfigurationProvider
{
    private readonly KortexConfigurationClient _client;
    private readonly ILogger _logger;

    public KortexConfigurationProvider(
        KortexConfigurationClient client,
        ILogger logger)
    {
        _client = client;
        _logger = logger;
    }

    /// <summary>
    /// This also runs on every IConfigurationRoot.Reload, which is how the refresh service reaches
    /// the remote service.
    /// </summary>
    public override void Load()
    {
        // For synchronous loading, we block on the async call
        // This is acceptable during startup configuration loading
        LoadAsync().GetAwaiter().GetResult();
    }

    private async Task LoadAsync()
    {
        try
        {
            var config = await _client.FetchConfigurationAsync();
            
            if (config != null)
            {
                // Data is replaced only on success. After a failed fetch the previous values stay,
                // which are empty before the first success, and sources added earlier supply those
                // keys.
                Data = FlattenConfiguration(config);
                _logger.LogInformation("Kortex configuration loaded successfully");
            }
            else
            {
                _logger.LogWarning("Failed to load configuration from Kortex, using local configuration");
            }
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Error loading configuration from Kortex");
        }
    }

    /// <summary>
    /// Builds keys in configuration path form: {"Db":{"Hosts":["a","b"]}} yields Db:Hosts:0 = a and
    /// Db:Hosts:1 = b. Because of the case-insensitive comparer, keys that differ only in case
    /// overwrite each other.
    /// </summary>
    private Dictionary<string, string?> FlattenConfiguration(
        Dictionary<string, object> config, 
        string prefix = "")
    {
        var result = new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase);

        foreach (var kvp in config)
        {
            var key = string.IsNullOrEmpty(prefix) ? kvp.Key : $"{prefix}:{kvp.Key}";

            if (kvp.Value is System.Text.Json.JsonElement jsonElement)
            {
                ProcessJsonElement(result, key, jsonElement);
            }
            else if (kvp.Value is Dictionary<string, object> nestedDict)
            {
                var nested = FlattenConfiguration(nestedDict, key);
                foreach (var item in nested)
                {
                    result[item.Key] = item.Value;
                }
            }
            else
            {
                result[key] = kvp.Value?.ToString();
            }
        }

        return result;
    }

    private void ProcessJsonElement(
        Dictionary<string, string?> result, 
        string key, 
        System.Text.Json.JsonElement element)
    {
        switch (element.ValueKind)
        {
            case System.Text.Json.JsonValueKind.Object:
                foreach (var property in element.EnumerateObject())
                {
                    ProcessJsonElement(result, $"{key}:{property.Name}", property.Value);
                }
                break;

            case System.Text.Json.JsonValueKind.Array:
                // Array items become zero-based numeric path segments, which the configuration
                // binder reads as list elements. Empty arrays and objects add no key.
                var index = 0;
                foreach (var item in element.EnumerateArray())
                {
                    ProcessJsonElement(result, $"{key}:{index}", item);
                    index++;
                }
                break;

            default:
                // Scalars use JsonElement.ToString: strings lose their quotes, numbers keep their
                // raw text, true and false become True and False, and null becomes an empty
                // string.
                result[key] = element.ToString();
                break;
        }
    }
}

/// <summary>
/// Configuration source for adding Kortex provider
/// </summary>
public class KortexConfigurationSource : IConfigurationSource
{
    private readonly KortexBootstrapConfiguration _config;

    public KortexConfigurationSource(KortexBootstrapConfiguration config)
    {
        _config = config;
    }

    /// <summary>
    /// Each Build creates its own HttpClient, logger factory and client, so this provider's token
    /// cache is separate from the client registered for dependency injection.
    /// </summary>
    public IConfigurationProvider Build(IConfigurationBuilder builder)
    {
        var httpClient = new HttpClient();
        var loggerFactory = LoggerFactory.Create(b => b.AddConsole());
        var logger = loggerFactory.CreateLogger<KortexConfigurationClient>();
        var providerLogger = loggerFactory.CreateLogger<KortexConfigurationProvider>();
        
        var client = new KortexConfigurationClient(httpClient, _config, logger);
        return new KortexConfigurationProvider(client, providerLogger);
    }
}

/// <summary>
/// Extension methods for configuration builder
/// </summary>
public static class KortexConfigurationExtensions
{
    /// <summary>
    /// Adds Kortex configuration to the configuration builder
    /// </summary>
    public static IConfigurationBuilder AddKortexConfiguration(
        this IConfigurationBuilder builder,
        IConfiguration configuration)
    {
        var kortexConfig = new KortexBootstrapConfiguration();
        // Settings are read from the configuration passed in, so they must come from sources added
        // before this call.
        configuration.GetSection(KortexBootstrapConfiguration.SectionName).Bind(kortexConfig);

        if (kortexConfig.Enabled && !string.IsNullOrEmpty(kortexConfig.ClientSecret))
        {
            Console.WriteLine($"[Kortex Bootstrap] Enabled - fetching configuration from {kortexConfig.Endpoint}");
            return builder.Add(new KortexConfigurationSource(kortexConfig));
        }
        else
        {
            Console.WriteLine("[Kortex Bootstrap] Disabled or not configured - using local configuration only");
            return builder;
        }
    }

    /// <summary>
    /// Adds Kortex configuration refresh service to enable periodic updates
    /// </summary>
    public static IServiceCollection AddKortexConfigurationRefresh(
        this IServiceCollection services,
        IConfiguration configuration)
    {
        var kortexConfig = new KortexBootstrapConfiguration();
        configuration.GetSection(KortexBootstrapConfiguration.SectionName).Bind(kortexConfig);

        if (kortexConfig.Enabled && !string.IsNullOrEmpty(kortexConfig.ClientSecret))
        {
            services.AddSingleton(kortexConfig);
            services.AddHttpClient<KortexConfigurationClient>();
            services.AddHostedService<KortexConfigurationRefreshService>();
        }

        return services;
    }

    /// <summary>
    /// Quick bootstrap method - call this in Program.cs
    /// </summary>
    public static IConfigurationBuilder UseKortexBootstrap(
        this IConfigurationManager configuration)
    {
        // ConfigurationManager is both the builder and the readable configuration, so it supplies
        // its own current bootstrap settings.
        return configuration.AddKortexConfiguration(configuration);
    }
}
