/*
 * JSON helpers on System.Text.Json; serializing uses the runtime type, so subclass members are
 * kept.
 */
using System.Text.Json;

namespace TorroZo.Common.Extensions;

public static class StringExtensions
{
    public static T? JsonDeserialize<T>(string value) => JsonSerializer.Deserialize<T>(value);

    public static string JsonSerialize(this object value) => JsonSerializer.Serialize(value, value.GetType());
}
