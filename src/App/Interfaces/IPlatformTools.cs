namespace Shared.Client.App.Interfaces;

public interface IPlatformTools
{
    bool Pause { get; set; }

    bool ShouldIBeRunning { get; }

    void ClearCookies();
}
