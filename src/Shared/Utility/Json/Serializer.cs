namespace Shared.Utility.Json;

using System.Text.Json;

public static class Serializer
{
    public static JsonSerializerOptions IndentedJson { get; }

    public static string ToJson(this object? value, JsonSerializerOptions? options = null) => throw new NotImplementedException();

    public static T? ToObject<T>(this string? json) => throw new NotImplementedException();
}
