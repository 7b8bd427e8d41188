using System.Globalization;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorroZo.Restme.MongoDb;

/// <summary>
/// Fills the @Prop / #Prop placeholders of a query template with the values of an entity's properties
/// (dotted paths allowed); placeholders that name no property stay as written
/// </summary>
public static class QueryParameterSubstitutionHelper
{
    private static readonly Regex Placeholder = new("\"[@#](?<path>[A-Za-z_]\\w*(?:\\.\\w+)*)\"|[@#](?<path>[A-Za-z_]\\w*(?:\\.\\w+)*)");

    /// <summary>Each placeholder, quoted or not, becomes the value as (extended) JSON</summary>
    public static string SubstituteParametersAsJson(string template, object entity) =>
        Substitute(template, entity, ToJson);

    /// <summary>Each placeholder becomes the value's plain text</summary>
    public static string SubstituteParameters(string template, object entity) =>
        Substitute(template, entity, value => Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty);

    private static string Substitute(string template, object entity, Func<object?, string> format) =>
        Placeholder.Replace(template, match => TryGetValue(entity, match.Groups["path"].Value, out var value) ? format(value) : match.Value);

    private static bool TryGetValue(object? target, string path, out object? value)
    {
        value = target;
        foreach (var name in path.Split('.'))
        {
            var property = value?.GetType().GetProperty(name);
            if (property == null)
                return false;
            value = property.GetValue(value);
        }
        return true;
    }

    private static string ToJson(object? value) => value switch
    {
        null => "null",
        DataTypes.DbObjectId id when id.IsEmpty => "null",
        DateTime date => $"{{\"$date\":\"{date.ToUniversalTime():yyyy-MM-ddTHH:mm:ss.fffZ}\"}}",
        DateTimeOffset date => $"{{\"$date\":\"{date.UtcDateTime:yyyy-MM-ddTHH:mm:ss.fffZ}\"}}",
        Enum e => Convert.ToInt32(e).ToString(CultureInfo.InvariantCulture),
        _ => JsonSerializer.Serialize(value)
    };
}
