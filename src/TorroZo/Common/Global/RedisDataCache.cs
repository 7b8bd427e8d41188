using System.Text.Json;
using StackExchange.Redis;

namespace TorroZo.Common.Global;

/// <summary>
/// The Redis data cache: values stored as JSON under path-like keys
/// </summary>
public class RedisDataCache
{
    private readonly ConnectionMultiplexer _connection;

    public RedisDataCache(string connectionString)
    {
        _connection = ConnectionMultiplexer.Connect(connectionString);
    }

    /// <summary>Stores the value for the expiry; returns it when stored, default when not</summary>
    public T? Post<T>(string key, T value, TimeSpan expiry)
    {
        try
        {
            return _connection.GetDatabase().StringSet(key, JsonSerializer.Serialize(value), expiry) ? value : default;
        }
        catch (Exception ex) when (ex is RedisException or TimeoutException)
        {
            OeCore.LogError($"Redis write of {key} failed", ex);
            return default;
        }
    }

    public T? Get<T>(string key)
    {
        try
        {
            var value = _connection.GetDatabase().StringGet(key);
            return value.HasValue ? JsonSerializer.Deserialize<T>(value.ToString()) : default;
        }
        catch (Exception ex) when (ex is RedisException or TimeoutException)
        {
            OeCore.LogError($"Redis read of {key} failed", ex);
            return default;
        }
    }
}
