namespace Shared.Utility.Json;

using System.Text.Json;

/// <summary>
/// JSON with camelCase names, read case-insensitively.
/// </summary>
public static class Serializer
{
    private static readonly JsonSerializerOptions _options = new(JsonSerializerDefaults.Web);

    public static JsonSerializerOptions IndentedJson { get; } = new(JsonSerializerDefaults.Web) { WriteIndented = true };

    public static string ToJson(this object? value, JsonSerializerOptions? options = null) =>
        JsonSerializer.Serialize(value, value?.GetType() ?? typeof(object), options ?? _options);

    /// <summary>
    /// Null or blank text gives the default value.
    /// </summary>
    public static T? ToObject<T>(this string? json) =>
        string.IsNullOrWhiteSpace(json) ? default : JsonSerializer.Deserialize<T>(json, _options);
}
