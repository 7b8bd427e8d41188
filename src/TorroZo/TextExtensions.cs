using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace TorroZo;

public static class TextExtensions
{
    public static bool IsNullOrEmpty(this string? value) => string.IsNullOrEmpty(value);

    public static bool IsNotNullOrEmpty(this string? value) => !string.IsNullOrEmpty(value);

    /// <summary>A legacy id is set when it has a value other than 0</summary>
    public static bool IsNotNullOrEmpty(this long? value) => value is not null and not 0;

    /// <summary>The value as a whole number (its text parsed), or 0 when it is none</summary>
    public static long GetLongIntegerValueFromObject(this object? value) => long.TryParse(value?.ToString(), out var number) ? number : 0;

    /// <summary>The MD5 hash of the text, as lower-case hex</summary>
    public static string Md5Encrypt(this string value) => Convert.ToHexStringLower(MD5.HashData(Encoding.UTF8.GetBytes(value)));

    /// <summary>Reads JSON written by ObjectUtils.JsonSerialize; with ignoreErrors, text that does not parse gives default</summary>
    public static T? JsonDeserialize<T>(this string value, bool ignoreErrors = false)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(value, ObjectUtils.JsonOptions);
        }
        catch (JsonException) when (ignoreErrors)
        {
            return default;
        }
    }
}

public static class DbObjectIdExtensions
{
    public static bool IsNullOrEmpty(this DbObjectId value) => value.IsEmpty;

    public static bool IsNotNullOrEmpty(this DbObjectId value) => !value.IsEmpty;

    public static bool IsNullOrEmpty(this DbObjectId? value) => value?.IsEmpty ?? true;

    public static bool IsNotNullOrEmpty(this DbObjectId? value) => !value.IsNullOrEmpty();
}

public static class ObjectUtils
{
    internal static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private static readonly JsonSerializerOptions IgnoreNullOptions = new()
    {
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>The object as JSON, leaving out null members when ignoreNulls is set</summary>
    public static string JsonSerialize(object value, bool ignoreNulls) =>
        JsonSerializer.Serialize(value, value.GetType(), ignoreNulls ? IgnoreNullOptions : JsonOptions);
}
