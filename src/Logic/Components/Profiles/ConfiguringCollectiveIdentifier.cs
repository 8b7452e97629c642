namespace Shared.Client.Logic.Components.Profiles;

/// <summary>
/// The collective that sends a profile configuration: its CA fingerprint and controller host.
/// </summary>
public class ConfiguringCollectiveIdentifier
{
    public ConfiguringCollectiveIdentifier(string caFingerprint, string host)
    {
        CaFingerprint = caFingerprint;
        Host = host;
    }

    public string CaFingerprint { get; }

    public string Host { get; }
}
