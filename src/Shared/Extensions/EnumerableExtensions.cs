using Shared.Debug;

namespace Shared.Extensions;

public static class EnumerableExtensions
{
    /// <summary>
    /// "[a, b]"; a null sequence prints as "[]".
    /// </summary>
    public static string ToArrayString<T>(this IEnumerable<T>? items) => $"[{string.Join(", ", items ?? [])}]";

    public static string ToQuotedArrayString(this IEnumerable<string?> items) => $"[{string.Join(", ", items.Select(item => $"'{item}'"))}]";

    /// <summary>
    /// A new list with the item appended unless already present; a null list counts as empty.
    /// </summary>
    public static IReadOnlyList<T> AddIfNotPresent<T>(this IReadOnlyList<T>? list, T item)
    {
        var result = new List<T>(list ?? []);
        if (!result.Contains(item))
        {
            result.Add(item);
        }

        return result;
    }

    /// <summary>
    /// A new list without the item (the result is a <see cref="List{T}"/>).
    /// </summary>
    public static IReadOnlyList<T> RemoveIfPresent<T>(this IReadOnlyList<T> list, T item)
    {
        var result = new List<T>(list);
        result.RemoveAll(element => EqualityComparer<T>.Default.Equals(element, item));
        return result;
    }

    /// <summary>
    /// True when one of the DNS suffixes is the trusted one (case and a trailing dot ignored).
    /// </summary>
    public static bool ContainsMatchingDnsSuffix(this IEnumerable<string> dnsSuffixes, string? trustedDnsSuffix, bool logWhatYouFind)
    {
        if (string.IsNullOrWhiteSpace(trustedDnsSuffix))
        {
            return false;
        }

        var suffixes = dnsSuffixes.ToList();
        if (logWhatYouFind)
        {
            Log.Info($"DNS suffixes found: {suffixes.ToArrayString()}, trusted: '{trustedDnsSuffix}'");
        }

        return suffixes.Any(suffix => string.Equals(suffix.TrimEnd('.'), trustedDnsSuffix.TrimEnd('.'), StringComparison.OrdinalIgnoreCase));
    }
}
