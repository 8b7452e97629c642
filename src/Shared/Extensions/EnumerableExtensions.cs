namespace Shared.Extensions;

public static class EnumerableExtensions
{
    public static string ToArrayString<T>(this IEnumerable<T>? items) => throw new NotImplementedException();

    public static string ToQuotedArrayString(this IEnumerable<string?> items) => throw new NotImplementedException();

    public static IReadOnlyList<T> AddIfNotPresent<T>(this IReadOnlyList<T>? list, T item) => throw new NotImplementedException();

    public static IReadOnlyList<T> RemoveIfPresent<T>(this IReadOnlyList<T> list, T item) => throw new NotImplementedException();

    public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> dnsSuffixes, string? trustedDnsSuffix, bool logWhatYouFind) => throw new NotImplementedException();
}
