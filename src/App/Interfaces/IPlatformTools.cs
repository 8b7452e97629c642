namespace Shared.Client.App.Interfaces;

public interface IPlatformTools
{
    bool Pause { get; set; }

    bool ShouldIBeRunning { get; }

    /// <summary>
    /// The user's certificate store (sign-in certificates).
    /// </summary>
    string CertificateFolder { get; }

    void ClearCookies();
}
