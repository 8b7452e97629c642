namespace Shared.Client.App;

using Shared.Client.App.Interfaces;
using Shared.Debug;

/// <summary>
/// What the session asks of the platform. Sign-in cookies are kept in the cookies folder of the
/// data folder.
/// </summary>
public class PlatformTools : IPlatformTools
{
    public PlatformTools(string dataFolder)
    {
        CookieFolder = Path.Combine(dataFolder, "cookies");
        CertificateFolder = Path.Combine(dataFolder, "certificates");
    }

    public string CookieFolder { get; }

    public string CertificateFolder { get; }

    /// <summary>
    /// While paused, the session skips its sub logic.
    /// </summary>
    public bool Pause { get; set; }

    public bool ShouldIBeRunning => !Pause;

    public void ClearCookies()
    {
        if (Directory.Exists(CookieFolder))
        {
            Log.Info("Clearing sign-in cookies.");
            Directory.Delete(CookieFolder, true);
        }
    }
}
