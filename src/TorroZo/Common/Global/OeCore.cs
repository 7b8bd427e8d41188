using System.Diagnostics;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace TorroZo.Common.Global;

/// <summary>
/// The framework core every service is handed: configuration values, the data cache (in memory, and Redis when
/// ConnectionStrings:Redis is set), logging and tracing
/// </summary>
public class OeCore
{
    private static readonly ActivitySource ActivitySource = new("TorroZo");
    private static ILogger? _logger;
    private readonly IMemoryCache _cache;

    public OeCore(IConfiguration configuration, IMemoryCache cache, ILogger<OeCore> logger)
    {
        _cache = cache;
        _logger = logger;
        Configuration = configuration;
        DatabasesCoreDbConnectionString = configuration.GetConnectionString("DatabasesCoreDb");
        var section = configuration.GetSection("OeCore");
        AppClientGlobalSecretKey = section["AppClientGlobalSecretKey"] ?? string.Empty;
        AppClientTorroZoApiIssuer = section["AppClientTorroZoApiIssuer"] ?? string.Empty;
        AppClientAccessTokenExpiryInMinutes = section.GetValue("AppClientAccessTokenExpiryInMinutes", 60);
        AppClientRefreshTokenExpiryInDays = section.GetValue("AppClientRefreshTokenExpiryInDays", 30);
        section.GetSection("Presets").Bind(Presets);
        var redis = configuration.GetConnectionString("Redis");
        if (!string.IsNullOrEmpty(redis))
            DataCacheRedis = new RedisDataCache(redis);
    }

    /// <summary>The program's configuration (repositories that are built from the core read their connection here)</summary>
    public IConfiguration Configuration { get; }

    public string? DatabasesCoreDbConnectionString { get; }

    /// <summary>The key tokens are signed with (HS256: at least 32 bytes)</summary>
    public string AppClientGlobalSecretKey { get; }

    public string AppClientTorroZoApiIssuer { get; }

    public int AppClientAccessTokenExpiryInMinutes { get; }

    public int AppClientRefreshTokenExpiryInDays { get; }

    /// <summary>Fixed values of the platform, from the configuration section OeCore:Presets</summary>
    public static OePresets Presets { get; } = new();

    public bool DataCacheRedisEnabled => DataCacheRedis != null;

    public RedisDataCache? DataCacheRedis { get; }

    public Activity? CreateActivity<T>() => ActivitySource.StartActivity(typeof(T).Name);

    /// <summary>
    /// Returns the cached value for the key; on a miss runs the fetch, caches what it returns (unless null or empty) for the
    /// expiry (five minutes by default) and returns it
    /// </summary>
    public async Task<T> FindmeAsync<T>(object key, bool jitSchedule = false, bool fetchInBackground = true,
        TimeSpan? expiry = null, Func<Task<T>>? fetchAction = null)
    {
        if (_cache.TryGetValue(CacheKey<T>(key), out T? cached))
            return cached!;
        if (fetchAction == null)
            return default!;
        var data = await fetchAction();
        if (data is not (null or System.Collections.ICollection { Count: 0 })) // empty results are not kept: the callers decide
            _cache.Set(CacheKey<T>(key), data, expiry ?? TimeSpan.FromMinutes(5));
        return data;
    }

    public Task<T> FindmeAsync<T>(object key, bool withEmptyDataResult, bool fetchInBackground, Func<Task<T>> fetchAction) =>
        FindmeAsync(key, false, fetchInBackground, null, fetchAction);

    public Task<T> FindmeAsync<T>(object key, Func<Task<T>> fetchFreshData) =>
        FindmeAsync(key, false, true, null, fetchFreshData);

    public Task<T> FindmeAsync<T>(object key, bool customModelBinding, bool cacheEnabled, Func<Task<T>> customQueryFunction,
        TimeSpan? expiry = null) =>
        cacheEnabled ? FindmeAsync(key, false, true, expiry, customQueryFunction) : customQueryFunction();

    /// <summary>Caches the data under the key, for the given seconds or five minutes</summary>
    public Task<bool> CachemeAsync<T>(object key, T data, int cacheTypeId = 0, int expireAfterSeconds = 0)
    {
        _cache.Set(CacheKey<T>(key), data, TimeSpan.FromSeconds(expireAfterSeconds > 0 ? expireAfterSeconds : 300));
        return Task.FromResult(true);
    }

    public Task<bool> CachemeAsync<T>(object key, T data, int updateIntervalInMinutes) =>
        CachemeAsync(key, data, 0, updateIntervalInMinutes * 60);

    public Task<bool> CachemeAsync<T>(object key, T data, double expirationInDays, int expireAfterSeconds) =>
        CachemeAsync(key, data, 0, expireAfterSeconds);

    private static string CacheKey<T>(object key) =>
        $"{typeof(T).FullName}:{key as string ?? JsonSerializer.Serialize(key)}";

    public static void LogError(string message, Exception? ex = null) => _logger?.LogError(ex, message);

    public static void LogInformation(string message, params object?[] args) => _logger?.LogInformation(message, args);

    public static void LogWarning(string message, params object?[] args) => _logger?.LogWarning(message, args);
}
