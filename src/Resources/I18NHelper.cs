namespace Shared.Client.Resources;

public static class I18NHelper
{
    public static string Localize(string key) => throw new NotImplementedException();

    public static void SetLanguageFromLocale(string locale) => throw new NotImplementedException();
}
