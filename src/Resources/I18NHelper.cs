using System.Reflection;
using System.Text.Json;
using Shared.Debug;

namespace Shared.Client.Resources;

/// <summary>
/// Looks texts up in the English string table that ships inside this assembly (Strings.json).
/// English is the only language; a missing key gives the key itself.
/// </summary>
public static class I18NHelper
{
    private static readonly Dictionary<string, string> _strings = Load();

    public static string Localize(string key) => _strings.TryGetValue(key, out var text) ? text : key;

    public static void SetLanguageFromLocale(string locale)
    {
        if (!locale.StartsWith("en", StringComparison.OrdinalIgnoreCase))
        {
            Log.Info($"No string table for locale '{locale}'; texts stay in English.");
        }
    }

    private static Dictionary<string, string> Load()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Shared.Client.Resources.Strings.json")!;
        return JsonSerializer.Deserialize<Dictionary<string, string>>(stream)!;
    }
}
